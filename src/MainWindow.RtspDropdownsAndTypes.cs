/*
 * Fills the four RTSP combo boxes from the stored RTSP configurations and normalizes user-entered
 * RTSP addresses. It also updates the download progress bar and defines small nested types that
 * hold per-video and per-slot audio state. LoadRtspDropdowns reads every config once and hands
 * each screen's distinct addresses to PopulateRtspCombo, which refills a box without losing the
 * text already in it.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Net.NetworkInformation;
using System.Linq;


using LibVLCSharp.Shared;
using Microsoft.Win32;
using System.Collections.Generic;
using LibVLCSharp.WinForms;

using RenraTo.Controls;
using RenraTo.Models;
using RenraTo.Services;

namespace RenraTo
{
    public partial class MainWindow : Window
    {

        // ───── Dropdown helpers ─────────────────────────────────────────────────

        private void LoadRtspDropdowns()
        {
            var configs = DeviceDbService.GetAllRtspConfigs();
            // Each line keeps only the non-blank values of one screen column and drops duplicates,
            // so two configs sharing an address add it once.
            var s1 = configs.Where(c => !string.IsNullOrWhiteSpace(c.Screen1)).Select(c => c.Screen1!).Distinct().ToList();
            var s2 = configs.Where(c => !string.IsNullOrWhiteSpace(c.Screen2)).Select(c => c.Screen2!).Distinct().ToList();
            var s3 = configs.Where(c => !string.IsNullOrWhiteSpace(c.Screen3)).Select(c => c.Screen3!).Distinct().ToList();
            var s4 = configs.Where(c => !string.IsNullOrWhiteSpace(c.Screen4)).Select(c => c.Screen4!).Distinct().ToList();

            PopulateRtspCombo(RtspBox1, s1);
            PopulateRtspCombo(RtspBox2, s2);
            PopulateRtspCombo(RtspBox3, s3);
            PopulateRtspCombo(RtspBox4, s4);
        }

        private void PopulateRtspCombo(ComboBox combo, List<string> urls)
        {
            string saved = combo.Text;
            combo.Items.Clear();
            foreach (var url in urls) combo.Items.Add(url);
            combo.Text = string.IsNullOrWhiteSpace(saved) ? "rtsp://" : saved;
        }

        // ─── Plain Video player fields ────────────────────────────────────────────

public class MediaItem
{
    public string Title { get; set; } = "";
    public string Path  { get; set; } = "";
}
        private class VideoState
        {
            public TimeSpan Position { get; set; }
            public bool IsMuted { get; set; }
            public double Volume { get; set; } = 1.0;
            public bool IsPaused { get; set; } = true;
        }


        class SlotAudio
        {
            public int Handle;
            public int Volume;
            public bool Muted;
        }

        private void SetDownloadProgressIndeterminate()
        {
            DownloadProgressBar.IsIndeterminate = true;
        }

        private void OnDownloadFinished()
        {
            DownloadProgressBar.Visibility = Visibility.Collapsed;
            try
            {
                MessageBox.Show("Download complete.", "Download", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch { }
        }

        internal static string NormalizeRtspUrl(string raw)
        {
            string trimmed = raw?.Trim();
            if (string.IsNullOrWhiteSpace(trimmed)) return null;
            if (trimmed.Equals("rtsp://", StringComparison.OrdinalIgnoreCase)) return null;
            return trimmed;
        }
    }
}
