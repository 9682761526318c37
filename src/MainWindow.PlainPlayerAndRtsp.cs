/*
 * Runs the window's media controls: per-screen playback speed, a single plain player with a
 * playlist, live RTSP playback on the four tiles, tile click handling and the downloads badge.
 * Fast and Slow move a stored per-screen speed index, and ApplySpeedToScreen sends that level to
 * the service only when the screen holds a playback handle. The plain player flows from the file
 * or folder dialogs into Playlist, then from the selected item through PlayItem into _mp. A
 * periodic UI update writes the seek slider under the _internalSeekUpdate guard so that writing it
 * does not cause a seek. RTSP URLs from the four boxes are checked for emptiness, duplicates and
 * scheme, saved, and handed to PlayRtspOnScreen, which replaces the tile's SDK or VLC playback and
 * starts one shared timer that drives the live slider for the active tile.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RenraTo.Services;
using LibVLCSharp.Shared;
using LibVLCSharp.WPF;
using Microsoft.Win32;
using System.Windows.Forms.Integration;
using SWF = System.Windows.Forms;
using Point = System.Windows.Point;
using MessageBox = System.Windows.MessageBox;
using VlcMediaPlayer = LibVLCSharp.Shared.MediaPlayer;
using RenraTo.Models;





namespace RenraTo
    {
    public partial class MainWindow : Window
        {

        /// <summary>
        /// Reads the screen's stored speed index and shows its label only when that screen is the
        /// active one. The numeric value is sent to the service only when the screen has a positive
        /// playback handle; otherwise the choice is just kept for later. The outer catch logs
        /// failures instead of throwing, so a bad index cannot break the click handlers that call
        /// this method.
        /// </summary>
        private void ApplySpeedToScreen(int screen)
            {
            try
                {
                // With no speed levels defined there is nothing to index, so the method returns
                // before touching the label or the service.
                if (_speedLevels == null || _speedLevels.Length == 0)
                    return;

                // The index comes from the per-screen store, so each tile keeps its own speed
                // level.
                int idx = GetSpeedIndexForScreen(screen);
                var (label, value) = _speedLevels[idx];

                // Update label immediately (UX)
                if (SpeedLabel != null && screen == _activeScreenIndex)
                    SpeedLabel.Text = label;

                // If no playback yet, nothing to apply (just remember speed)
                if (!_playHandles.TryGetValue(screen, out var handle) || handle <= 0)
                    return;

            // Apply speed to playback through the service
            try
                {
                    // Local files, other device playback and screens with no cached playback info
                    // all reach the same SetPlaybackSpeed call with the handle and the new value.
                    if (_lastPlayback.TryGetValue(screen, out var pr))
                        {
                        if (pr.DeviceId == "LOCAL_FILE")
                            {
                            // Local file
                            _svc.SetPlaybackSpeed(handle, value);
                        }
                        else
                            {
                            // Everything else: route through the existing service method
                            _svc.SetPlaybackSpeed(handle, value);
                            }
                        }
                    else
                        {
                        // No cached playback info → still try service call
                        _svc.SetPlaybackSpeed(handle, value);
                    }
                    }
                catch (Exception ex)
                    {
                    // This inner catch keeps a failed service call from undoing anything: the
                    // label has already been updated by this point.
                    _logger.LogError($"Failed to set speed for screen {screen}", ex);
                    }
                }
            catch (Exception ex)
                {
                _logger.LogError("[ApplySpeedToScreen();] ERROR", ex);
                }
            }


        /// <summary>
        /// Always acts on the active screen. The index moves up one step and stops at the top: with
        /// 5 levels, index 4 stays at 4. The index is stored and applied even when it did not
        /// change, so the current speed is sent to the service again.
        /// </summary>
        private void FastBtn_Click(object sender, RoutedEventArgs e)
            {
            try
                {
                int screen = _activeScreenIndex;

                if (_speedLevels == null || _speedLevels.Length == 0)
                    return;

                int idx = GetSpeedIndexForScreen(screen);

                // Move up ONE level (no skipping)
                if (idx < _speedLevels.Length - 1)
                    idx++;

                SetSpeedIndexForScreen(screen, idx);

                // Apply speed + update overlay
                ApplySpeedToScreen(screen);
                }
            catch (Exception ex)
                {
                _logger.LogError("[FastBtn_Click();] ERROR", ex);
                }
            }

        /// <summary>
        /// Mirrors FastBtn_Click but moves down one step and stops at 0, so the slowest level stays
        /// selected when it is already chosen.
        /// </summary>
        private void SlowBtn_Click(object sender, RoutedEventArgs e)
            {
            try
                {
                int screen = _activeScreenIndex;

                if (_speedLevels == null || _speedLevels.Length == 0)
                    return;

                int idx = GetSpeedIndexForScreen(screen);

                // Move down ONE level (no skipping)
                if (idx > 0)
                    idx--;

                SetSpeedIndexForScreen(screen, idx);

                // Apply speed + update overlay
                ApplySpeedToScreen(screen);
                }
            catch (Exception ex)
                {
                _logger.LogError("[SlowBtn_Click();] ERROR", ex);
                }
            }

        /// <summary>
        /// Refreshes only the label from the stored index for the given screen, without calling the
        /// service. The range check stops an out-of-range stored index from throwing here.
        /// </summary>
        private void SyncSpeedUi(int screen)
            {
            if (SpeedLabel == null)
                return;

            int idx = GetSpeedIndexForScreen(screen);
            if (idx >= 0 && idx < _speedLevels.Length)
                SpeedLabel.Text = _speedLevels[idx].label;
            }




        private void typeofrecording_SelectionChanged(object sender, SelectionChangedEventArgs e)
            {

            }

        //====================================================================================================

        // ---------- Plain player: buttons ----------

        private void OpenFile_Click(object sender, RoutedEventArgs e)
            {
            // Adds the chosen files to the end of the existing playlist. Open Folder, by contrast,
            // replaces the playlist.
            var dlg = new OpenFileDialog
                {
                Title = "Select media files",
                Filter = "Media Files|*.mp4;*.mkv;*.avi;*.mov;*.mp3;*.wav;*.flv;*.wmv;*.ts;*.m4v|All Files|*.*",
                Multiselect = true
                };

            // A cancelled dialog leaves the playlist untouched.
            if (dlg.ShowDialog() != true) return;

            foreach (var file in dlg.FileNames)
                {
                Playlist.Add(new MediaItem
                    {
                    Path = file,
                    Title = Path.GetFileName(file)
                    });
                }

            // Selecting the first item only when nothing is selected starts playback through
            // PlaylistList_SelectionChanged. Adding files while an item is already selected does
            // not interrupt it.
            if (Playlist.Count > 0 && PlaylistList.SelectedIndex < 0)
                PlaylistList.SelectedIndex = 0;
            }


        private void OpenFolder_Click(object sender, RoutedEventArgs e)
            {
            // The WinForms dialog is disposable, and the using declaration releases it when the
            // method ends.
            using var dlg = new SWF.FolderBrowserDialog
                {
                Description = "Select folder containing media files",
                UseDescriptionForTitle = true,
                ShowNewFolderButton = false
                };

            if (dlg.ShowDialog() != SWF.DialogResult.OK) return;
            // A successful dialog result can still come with a blank path, and that case is
            // ignored.
            if (string.IsNullOrWhiteSpace(dlg.SelectedPath)) return;

            string folder = dlg.SelectedPath;

            // Common media extensions
            var exts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                {
                ".mp4", ".mkv", ".avi", ".mov", ".flv", ".wmv", ".ts", ".m4v",
                ".mp3", ".wav", ".aac", ".flac", ".ogg"
                };

            // Searches every subfolder it may read, skipping those it may not. Extensions match
            // without regard to case, and the list differs from the Open File filter by adding
            // .aac, .flac and .ogg. Files are ordered by full path ignoring case, so files group
            // by folder.
            var files = Directory
                .EnumerateFiles(folder, "*.*", new EnumerationOptions { IgnoreInaccessible = true, RecurseSubdirectories = true, AttributesToSkip = 0 })
                .Where(f => exts.Contains(Path.GetExtension(f)))
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // When nothing matches, the current playlist stays as it was and only a notice is
            // shown.
            if (files.Count == 0)
                {
                MessageBox.Show(
                    "No media files found in selected folder.",
                    "Open Folder",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
                }

            // Replace current playlist with new files
            Playlist.Clear();
            // Clear has already emptied the list, so the playlist now holds only the sorted
            // results. Selecting index 0 afterwards hands the first file to PlayItem.
            foreach (var f in files)
                {
                Playlist.Add(new MediaItem
                    {
                    Path = f,
                    Title = Path.GetFileName(f)
                    });
                }

            // Auto-play first item
            PlaylistList.SelectedIndex = 0;
            }

        /// <summary>
        /// Shows an informational message only; nothing in the window or player changes.
        /// </summary>
        private void Settings_Click(object sender, RoutedEventArgs e)
            {
            MessageBox.Show(
                "Settings (Coming Soon)\n\n" +
                "For now you can:\n" +
                "- Set default volume (slider)\n" +
                "- Change speed (dropdown)\n" +
                "- Toggle fullscreen\n\n" +
                "Next: we'll add a proper Settings window.",
                "Settings",
                MessageBoxButton.OK,
                MessageBoxImage.Information
            );
            }

        private void Fullscreen_Click(object sender, RoutedEventArgs e)
            {
            TogglePlainFullscreen();
            }

        /// <summary>
        /// The first call saves the window's state, style, resize mode and topmost flag, then makes
        /// the window borderless, fixed-size, maximized and topmost. The next call restores all
        /// four saved values. The saved fields hold valid values only while _isFullscreenPlain is
        /// true, so both the saving and the restoring must go through this method.
        /// </summary>
        private void TogglePlainFullscreen()
            {
            if (!_isFullscreenPlain)
                {
                _prevState = WindowState;
                _prevStyle = WindowStyle;
                _prevResize = ResizeMode;
                _prevTopmost = Topmost;

                WindowStyle = WindowStyle.None;
                ResizeMode = ResizeMode.NoResize;
                WindowState = WindowState.Maximized;
                Topmost = true;

                _isFullscreenPlain = true;
                }
            else
                {
                Topmost = _prevTopmost;
                WindowStyle = _prevStyle;
                ResizeMode = _prevResize;
                WindowState = _prevState;

                _isFullscreenPlain = false;
                }
            }

        // ---------- Plain player: playlist ----------

        private void PlaylistList_SelectionChanged(object sender, SelectionChangedEventArgs e)
            {
            // A cleared or non-media selection, for example after Playlist.Clear, is ignored
            // instead of playing.
            if (PlaylistList.SelectedItem is not MediaItem item) return;
            PlayItem(item);
            }

        /// <summary>
        /// Needs both the LibVLC instance and the plain player. The current media is stopped first.
        /// The item path is turned into a Uri, which requires an absolute path; the dialogs above
        /// always supply one. The media is disposed when the method ends, after Play has received
        /// it.
        /// </summary>
        private void PlayItem(MediaItem item)
            {
            if (_libVLC == default || _mp == null) return;

            _mp.Stop();

            using var media = new Media(_libVLC, new Uri(item.Path));
            _mp.Play(media);

            // The pause glyph tells the user that a click will now pause.
            PlayBtn.Content = "⏸";
            }

        /// <summary>
        /// Toggles on the player's actual IsPlaying state rather than on the button text, so the
        /// glyph is always reset to match that state.
        /// </summary>
        private void PlayPause_Click(object sender, RoutedEventArgs e)
            {
            if (_mp == null) return;

            if (_mp.IsPlaying)
                {
                _mp.Pause();
                PlayBtn.Content = "▶";
                }
            else
                {
                _mp.Play();
                PlayBtn.Content = "⏸";
                }
            }

        /// <summary>
        /// Stops the plain player and clears the time display. The slider is set to 0 under
        /// _internalSeekUpdate so that Seek_ValueChanged does not send a seek to the stopped
        /// player.
        /// </summary>
        private void Stop_Click(object sender, RoutedEventArgs e)
            {
            if (_mp == null) return;
            _mp.Stop();

            PlayBtn.Content = "▶";

            _internalSeekUpdate = true;
            Seek.Value = 0;
            _internalSeekUpdate = false;

            CurTime.Text = "00:00:00";
            TotTime.Text = "00:00:00";
            }

        // ---------- Plain player: seek/volume/speed ----------

        private void Seek_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
            {
            // Any press on the slider counts as a drag, including a single click on the track. The
            // seek then happens once, on release.
            _isDraggingSeek = true;
            }

        private void Seek_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
            {
            _isDraggingSeek = false;
            ApplySeek(); // apply on release
            }

        /// <summary>
        /// Programmatic writes, made under _internalSeekUpdate, and changes during a mouse drag are
        /// ignored. Keyboard changes to the slider therefore seek at once.
        /// </summary>
        private void Seek_ValueChanged(object? sender, RoutedPropertyChangedEventArgs<double> e)
            {
            if (_internalSeekUpdate) return;
            if (_isDraggingSeek) return; // don't seek continuously while dragging
            ApplySeek();
            }

        /// <summary>
        /// The slider works in seconds and the player in milliseconds, so 83.5 on the slider
        /// becomes Time 83500. A maximum of 0 or less means no length is known yet, and no seek is
        /// sent.
        /// </summary>
        private void ApplySeek()
            {
            if (_mp == null) return;
            if (Seek.Maximum <= 0) return;

            long targetMs = (long)(Seek.Value * 1000.0);
            _mp.Time = targetMs;
            }

        /// <summary>
        /// The slider value is truncated to an int, so 72.9 becomes volume 72.
        /// </summary>
        private void Vol_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
            {
            if (_mp == null) return;
            _mp.Volume = (int)Vol.Value;
            }

        /// <summary>
        /// Flips the player's own mute flag and sets the glyph from the new value, so the button
        /// always matches the player.
        /// </summary>
        private void Mute_Click(object sender, RoutedEventArgs e)
            {
            if (_mp == null) return;

            _mp.Mute = !_mp.Mute;
            MuteBtn.Content = _mp.Mute ? "🔇" : "🔊";
            }

        /// <summary>
        /// The selected item's Tag holds the rate as text. A tag of "1.5" sets rate 1.5, while a
        /// missing or non-numeric tag leaves the rate unchanged.
        /// </summary>
        private void SpeedCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
            {
            if (_mp == null) return;

            if (SpeedCombo.SelectedItem is not ComboBoxItem item) return;

            if (double.TryParse(item.Tag?.ToString(), out double rate))
                {
                _mp.SetRate((float)rate);
                }
            }

        // ---------- Plain player: UI timer update ----------

        private void UpdatePlainPlayerUI()
            {
            // Does nothing until the plain player exists. For a stream of unknown length only the
            // total label is reset; the current time, the slider and the play glyph keep their
            // last values.
            if (_mp == null) return;

            long lengthMs = _mp.Length;      // unknown for RTSP (often -1)
            long timeMs = _mp.Time;

            if (lengthMs <= 0)
                {
                // Live stream: no known length, reset total time only
                TotTime.Text = "00:00:00";
                return;
                }

            // VOD (normal files)

            var cur = TimeSpan.FromMilliseconds(Math.Max(0, timeMs));
            var tot = TimeSpan.FromMilliseconds(Math.Max(0, lengthMs));

            // Hours come from TotalHours, so long media does not wrap: 26 h 3 min 9 s shows as
            // 26:03:09.
            CurTime.Text = $"{(int)cur.TotalHours:00}:{cur.Minutes:00}:{cur.Seconds:00}";
            TotTime.Text = $"{(int)tot.TotalHours:00}:{tot.Minutes:00}:{tot.Seconds:00}";

            // While the user is dragging, the slider is left alone so the thumb does not jump back
            // under the mouse.
            if (!_isDraggingSeek)
                {
                _internalSeekUpdate = true;
                // The maximum is kept at 1 or more so that ApplySeek's guard passes, and the value
                // is capped at that maximum. For example, a length of 90500 ms gives a maximum of
                // 90.5, and a time of 91000 ms is capped to 90.5.
                Seek.Maximum = Math.Max(1, tot.TotalSeconds);
                Seek.Value = Math.Min(Seek.Maximum, cur.TotalSeconds);
                _internalSeekUpdate = false;
                }

            // Corrects the glyph when playback stops or ends by itself.
            PlayBtn.Content = _mp.IsPlaying ? "⏸" : "▶";
            }



        // ==================== RTSP SCREEN SEEKBAR ====================

        private VlcMediaPlayer? GetActiveVlcPlayer()
            {
            // Returns null when the players array is missing or the active index lies outside it,
            // so callers only need a null check.
            int i = _activeScreenIndex;

            if (_mediaPlayers == null)
                return null;

            if (i < 0 || i >= _mediaPlayers.Length)
                return null;

            return _mediaPlayers[i];
            }

        /// <summary>
        /// A start tick of 0 means the tile has no start time yet. The first timer tick after
        /// PlayRtspOnScreen resets it stamps the current time, so elapsed time counts from that
        /// tick. The slider only shows motion, cycling through 0 to 100: 250 s elapsed gives 250 %
        /// 101 = 48.
        /// </summary>
        private void UpdateRtspSliderForActiveScreen()
            {
            int i = _activeScreenIndex;

            if (_rtspStartTicks[i] == 0)
                {
                _rtspStartTicks[i] = DateTime.UtcNow.Ticks;
                }

            var elapsed = TimeSpan.FromTicks(
                DateTime.UtcNow.Ticks - _rtspStartTicks[i]);

            int elapsedSec = (int)Math.Max(0, elapsed.TotalSeconds);

            SeekSlider.Minimum = 0;
            SeekSlider.Maximum = 100; //  visual candle look
            SeekSlider.Value = elapsedSec % 101;

            // Written after the slider, whose ValueChanged resets these labels for a slot with no
            // recording window.
            StartTimeText.Text = elapsed.ToString(@"hh\:mm\:ss");
            // The hh format shows only the hours component, so the elapsed label wraps after 24
            // hours.
            EndTimeText.Text = "LIVE";
            }
        //------------RTSP BUTTONS---------

        private void RtspClear_Click(object sender, RoutedEventArgs e)
            {
            try
                {
                // Reset all 4 RTSP boxes to default placeholder
                RtspBox1.Text = "rtsp://";
                RtspBox2.Text = "rtsp://";
                RtspBox3.Text = "rtsp://";
                RtspBox4.Text = "rtsp://";
                }
            catch (Exception ex)
                {
                _logger?.LogError("[RtspClear_Click] ERROR", ex);
                }
            }

        /// <summary>
        /// Checks run in order before anything plays: at least one real URL, no URL in two boxes,
        /// and leaving fullscreen. The config is then saved, and each box's URL has its scheme
        /// checked and is played on the tile with the same position, so box 1 maps to screen 0.
        /// </summary>
        private void RtspPlayAll_Click(object sender, RoutedEventArgs e)
            {
            try
                {
                // Collect all RTSP URLs from the 4 boxes
                var rtspUrls = new[]
                    {
                    RtspBox1.Text,
                    RtspBox2.Text,
                    RtspBox3.Text,
                    RtspBox4.Text
                    };

                // Check if at least one URL is provided
                bool hasAtLeastOneUrl = rtspUrls.Any(url =>
                    !string.IsNullOrWhiteSpace(url) &&
                    !url.Equals("rtsp://", StringComparison.OrdinalIgnoreCase));

                if (!hasAtLeastOneUrl)
                    {
                    MessageBox.Show(
                        "Please enter at least one RTSP URL.",
                        "No URLs",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning
                    );
                    return;
                    }

                // The same stream may not play on two tiles.
                if (HasDuplicateRtsp(out var dupUrl))
                    {
                    // The URL shown is the normalized one (trimmed, trailing slashes removed,
                    // lower-cased), with any user name and password removed by MaskUrlCredentials.
                    MessageBox.Show(
                        $"This RTSP URL is entered in more than one box:\n{MaskUrlCredentials(dupUrl)}",
                        "Duplicate RTSP",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning
                    );
                    return;
                    }

                // Force back to tile view before playing RTSP
                if (Overlay.Visibility == Visibility.Visible)
                    {
                    try
                        {
                        // Returns to the tile layout so every tile can be seen playing. Any
                        // failure here is swallowed so that the streams still start.
                        ExitFullscreen();
                        FullscreenBtn.Content = "☐";
                        }
                    catch { }
                    }

                // Save config via SDK (ignores empty/default "rtsp://")
                var cfg = new RtspScreenConfig
                    {
                    Screen1 = NormalizeRtspUrl(RtspBox1.Text),
                    Screen2 = NormalizeRtspUrl(RtspBox2.Text),
                    Screen3 = NormalizeRtspUrl(RtspBox3.Text),
                    Screen4 = NormalizeRtspUrl(RtspBox4.Text)
                    };

                // Only persist if at least one screen has content
                if (cfg.Screen1 != null || cfg.Screen2 != null || cfg.Screen3 != null || cfg.Screen4 != null)
                    {
                    RenraTo.Services.DeviceDbService.InsertRtspConfig(cfg);
                    }

                // Play RTSP on all 4 screens
                for (int screen = 0; screen < rtspUrls.Length; screen++)
                    {
                    // Each box is trimmed again here and read as raw text, not the normalized
                    // value used for the saved config.
                    var url = rtspUrls[screen]?.Trim();
                    if (string.IsNullOrWhiteSpace(url) || url.Equals("rtsp://", StringComparison.OrdinalIgnoreCase))
                        continue; // Skip empty URLs

                    // Validate RTSP URL format (allow RTSP, RTMP, HTTP, HTTPS)
                    if (!url.StartsWith("rtsp://", StringComparison.OrdinalIgnoreCase) &&
                        !url.StartsWith("rtmp://", StringComparison.OrdinalIgnoreCase) &&
                        !url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                        !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                        {
                        // A bad scheme rejects only this box. The loop continues, so the remaining
                        // valid boxes still start, each bad box showing its own message.
                        MessageBox.Show(
                            $"Screen {screen + 1}: Invalid stream URL format.\n" +
                            $"URL must start with rtsp://, rtmp://, http://, or https://",
                            "Invalid URL",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning
                        );
                        continue;
                        }
                    // Play RTSP on this screen
                    PlayRtspOnScreen(screen, url);
                    }

                }
            catch (Exception ex)
                {
                _logger.LogError("[RtspPlayAll_Click] ERROR", ex);
                MessageBox.Show(
                    $"Failed to play RTSP streams:\n{ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
                }
            }

        private static string MaskUrlCredentials(string url)
            {
            try
                {
                if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && !string.IsNullOrEmpty(uri.UserInfo))
                    return new UriBuilder(uri) { UserName = "", Password = "" }.Uri.ToString();
                return url;
                }
            catch
                {
                return "<url>";
                }
            }

        /// <summary>
        /// Replaces whatever this tile is playing with a live stream. The order is: stop the SDK
        /// handle, stop and dispose the old VLC media, build and play the new media, then update
        /// state, the timer and the tile UI. Only screens 0 to 3 are accepted. Any failure is
        /// logged and shown, and the method returns without throwing.
        /// </summary>
        private void PlayRtspOnScreen(int screenIndex, string rtspUrl)
            {
            VlcMediaPlayer? mp = null;

            try
                {
                // Validate screen index
                if (screenIndex < 0 || screenIndex >= 4)
                    {
                    _logger?.LogWarning($"Invalid screen index: {screenIndex}");
                    return;
                    }

                if (string.IsNullOrWhiteSpace(rtspUrl))
                    return;

                _logger?.LogInfo($"[PlayRtspOnScreen] Screen {screenIndex}, URL: {MaskUrlCredentials(rtspUrl)}");

                // First stop any existing playback on this screen
                if (_playHandles.TryGetValue(screenIndex, out var existingHandle) && existingHandle > 0)
                    {
                    try
                        {
                        // After the handle is removed, ApplySpeedToScreen finds no handle for this
                        // screen and only updates the label. Removing _lastPlayback drops the
                        // cached playback info as well.
                        _svc.StopPlayback(existingHandle); // Use SDK method
                        }
                    catch
                        {
                        // Ignore errors when stopping
                        }
                    _playHandles.Remove(screenIndex);
                    _lastPlayback.Remove(screenIndex);
                    }

                // Check if media player is initialized
                if (_mediaPlayers == null || screenIndex >= _mediaPlayers.Length)
                    {
                    // This check covers a missing array or an index past its end, for when the
                    // players have not been created.
                    MessageBox.Show(
                        $"Screen {screenIndex + 1} media player not initialized.",
                        "Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error
                    );
                    return;
                    }

                mp = _mediaPlayers[screenIndex];
                if (mp == null)
                    {
                    MessageBox.Show(
                        $"Screen {screenIndex + 1} media player is null.",
                        "Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error
                    );
                    return;
                    }

                // Stop and clear existing media
                try
                    {
                    mp.Stop();
                    // The old media is detached before it is disposed, so the player no longer
                    // refers to a disposed object.
                    var oldMedia = mp.Media;
                    mp.Media = null;
                    oldMedia?.Dispose();
                    }
                catch (Exception ex)
                    {
                    _logger?.LogWarning($"Error stopping existing playback on screen {screenIndex}: {ex.Message}");
                    }

                // Create RTSP media with options for better compatibility
                var media = new Media(_libVLC, new Uri(rtspUrl));

                // RTSP-Live profile
                media.AddOption(":network-caching=100");          // responsive UI
                media.AddOption(":rtsp-tcp");                   // TCP = stable DSS
                media.AddOption(":live-caching=100");           // minimal buffer
                media.AddOption(":clock-jitter=0");             // smoother video
                media.AddOption(":clock-synchro=0");            // disable AV drift correction
                media.AddOption(":no-audio-desync");            // prevents drift in DSS

                // AUDIO OUTPUT
                media.AddOption(":aout=any");
                 media.AddOption(":audio"); 

                //  Output mux / muxer caching (safe)
                media.AddOption(":sout-mux-caching=100");

                // Video decode optimization
                media.AddOption(":codec=avcodec");              // FFmpeg MPEG-4
                media.AddOption(":avcodec-hw=any");             // try HW, fallback SW
                media.AddOption(":avcodec-skip-frame=0");       // don’t skip decode
                media.AddOption(":avcodec-skip-idct=0");        // prevent idct glitches





                mp.Media = media;
                media.Dispose(); // Media is now owned by MediaPlayer

                // Play starts the stream without waiting for it to connect, so a failure to
                // connect does not reach the catch below.
                mp.Play();

                // Small delay then unmute
                _ = Task.Delay(200).ContinueWith(_ =>
                {
                    // The delay continuation runs off the UI thread, so the mute and volume
                    // changes go through the dispatcher. The 85 here matches the volume recorded
                    // in _audio below.
                    Dispatcher.Invoke(() =>
                    {
                        mp.Mute = false;
                        mp.Volume = 85;
                    });
                });

                // Update state
                _isPaused[screenIndex] = false;
                // Setting 0 makes the next timer tick take the current time as the stream's start.
                _rtspStartTicks[screenIndex] = 0; // Reset RTSP timer
                // The live time and slider follow the active tile while it plays RTSP.
                if (_rtspUiTimer == null)
                    {
                    // The timer is created once and shared by all tiles. Each tick updates the
                    // slider only when the active tile is an RTSP stream, so switching to a tile
                    // playing another source leaves its controls alone.
                    _rtspUiTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                    _rtspUiTimer.Tick += (s, e) =>
                    {
                        if (_playbackType.GetValueOrDefault(_activeScreenIndex) == PlaybackType.RtspStream)
                            UpdateRtspSliderForActiveScreen();
                    };
                    }
                _rtspUiTimer.Start();
                _playbackType[screenIndex] = PlaybackType.RtspStream; // Mark as RTSP
                // The local-path store holds the stream URL for RTSP tiles.
                _localFilePaths[screenIndex] = rtspUrl; // Store RTSP URL (not path)


                // Update UI
                PlayPauseBtn.Content = "⏸";
                SinlgeSlider.Visibility = Visibility.Visible;

                //  FIRST: make VideoView visible (NO Height=0 trick for RTSP)
                if (_videoViews != null && screenIndex < _videoViews.Length && _videoViews[screenIndex] != null)
                    {
                    var vv = _videoViews[screenIndex];

                    // The WinForms video view is shown and raised so it sits above other controls
                    // in the panel.
                    vv.Visible = true;
                    vv.BringToFront();
                    }

                // Mark slot as having video 
                if (_slotHasVideo != null && screenIndex < _slotHasVideo.Length)
                    _slotHasVideo[screenIndex] = true;

                // Show close button for this screen
                if (_closeBtns != null && screenIndex < _closeBtns.Length && _closeBtns[screenIndex] != null)
                    {
                    _closeBtns[screenIndex].Visible = true;
                    _closeBtns[screenIndex].BringToFront();
                    }

                // Force the panel to repaint (prevents black screen until manual resize)
                if (_panels != null && screenIndex < _panels.Length && _panels[screenIndex] != null)
                    {
                    // The repaint request is made after the view is shown so the new frame appears
                    // without a resize.
                    _panels[screenIndex].Invalidate();
                    }

                // Audio state: unmuted at 85% for RTSP
                _audio[screenIndex] = new SlotAudio
                    {
                    Handle = 0, // Not used for RTSP
                    Volume = 85,
                    Muted = false
                    };
                // Update UI + active tile
                MarkPlaying(screenIndex, true);
                // Status and active selection come last, so the active-tile controls see the state
                // already set above.
                SetTileStatus(screenIndex, "RTSP STREAM", TileVideoSource.RtspStream);
                SetActiveVideo(screenIndex);

                _logger?.LogInfo($"[PlayRtspOnScreen] Successfully started RTSP stream on screen {screenIndex}");
                }
            catch (Exception ex)
                {
                _logger?.LogError($"[PlayRtspOnScreen] Screen {screenIndex} failed", ex);
                MessageBox.Show(
                    $"Failed to play RTSP stream on Screen {screenIndex + 1}:\n{ex.Message}",
                    "Playback Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
                }
            }

        /// <summary>
        /// Clears the placeholder when a box gains focus, so typing starts in an empty box. It
        /// works for both ComboBox and TextBox, but only the TextBox gets its text color reset.
        /// </summary>
        private void RtspBox_GotFocus(object sender, RoutedEventArgs e)
            {
            string current = "";

            if (sender is ComboBox cb) current = cb.Text;
            else if (sender is System.Windows.Controls.TextBox tb) current = tb.Text;

            if (current == "rtsp://")
                {
                if (sender is ComboBox cb2) { cb2.Text = ""; return; }
                if (sender is System.Windows.Controls.TextBox tb2)
                    {
                    tb2.Text = "";
                    tb2.Foreground = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#E5E7EB")); // normal text color
                    }
                }
            }

        /// <summary>
        /// When a box loses focus, its URL is compared with the other three boxes. When a match is
        /// found, the user is warned, the box is set back to the placeholder and focus is returned
        /// to it.
        /// </summary>
        private void RtspBox_LostFocus(object sender, RoutedEventArgs e)
            {
            string GetText(object s)
                {
                if (s is ComboBox cb) return cb.Text?.Trim() ?? "";
                if (s is System.Windows.Controls.TextBox tb) return tb.Text?.Trim() ?? "";
                return "";
                }

            string norm(string s) => (s ?? "").Trim().TrimEnd('/').ToLowerInvariant();

            var current = GetText(sender);

            // If empty or default, do nothing
            if (string.IsNullOrWhiteSpace(current) ||
                current.Equals("rtsp://", StringComparison.OrdinalIgnoreCase))
                return;

            var curN = norm(current);

            // Compare with the other 3 boxes
            var others = new[] { RtspBox1, RtspBox2, RtspBox3, RtspBox4 };

            foreach (var other in others)
                {
                if (other == null) continue;
                // The box that lost focus is skipped by reference, so it is never compared with
                // itself.
                if (ReferenceEquals(other, sender)) continue;

                var otherN = norm(other.Text);
                if (string.IsNullOrWhiteSpace(otherN) ||
                    otherN.Equals("rtsp:"))
                    continue;

                if (otherN == curN)
                    {
                    //  Duplicate found → show ONE message then reset back to rtsp://
                    if (!_rtspDupMsgShown)
                        {
                        // The flag is set before the modal box opens and cleared after it closes.
                        // If a focus change during the dialog enters this handler again, no second
                        // message is shown; the box is still reset.
                        _rtspDupMsgShown = true;

                        MessageBox.Show(
                            "This RTSP URL is already added in another box.",
                            "Duplicate RTSP",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);

                        // reset AFTER message (so box is clean next time user tries)
                        _rtspDupMsgShown = false;
                        }

                    // Reset THIS box back to default
                    if (sender is ComboBox cbBad) cbBad.Text = "rtsp://";
                    else if (sender is System.Windows.Controls.TextBox tbBad) tbBad.Text = "rtsp://";

                    // Put cursor back in that box
                    if (sender is ComboBox cbFocus)
                        {
                        // Focus is restored later, at Input priority, after the current focus
                        // change has finished; calling Focus directly inside LostFocus would be
                        // overridden by that change.
                        cbFocus.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            cbFocus.Focus();
                        }), System.Windows.Threading.DispatcherPriority.Input);
                        return;
                        }

                    if (sender is System.Windows.Controls.TextBox tbFocus)
                        {
                        tbFocus.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            tbFocus.Focus();
                            tbFocus.CaretIndex = tbFocus.Text.Length;
                        }), System.Windows.Threading.DispatcherPriority.Input);
                        }

                    return; // stop checking other boxes
                    }
                }
            }
        // Check BEFORE clicking Play
        private bool HasDuplicateRtsp(out string dupUrl)
            {
            string norm(string s) => (s ?? "").Trim().TrimEnd('/').ToLowerInvariant();

            dupUrl = "";

            var items = new List<string>();

            foreach (var cb in new[] { RtspBox1, RtspBox2, RtspBox3, RtspBox4 })
                {
                if (cb == null) continue;

                var n = norm(cb.Text);
                if (string.IsNullOrWhiteSpace(n) || n == "rtsp:") continue;

                items.Add(n);
                }

            // Only the first duplicated value found is reported, even when several values repeat.
            var dup = items.GroupBy(x => x).FirstOrDefault(g => g.Count() > 1);
            if (dup != null)
                {
                dupUrl = dup.Key;
                return true;
                }

            return false;
            }



        /// <summary>
        /// The tile index comes from the host's Tag, which may be an int or a numeric string; any
        /// other Tag is ignored. Any click makes the tile active, and a double-click is also handed
        /// to HandleTileDoubleClick and marked handled.
        /// </summary>
        private void Host_PreviewMouseDown(object sender, MouseButtonEventArgs e)
            {
            if (sender is WindowsFormsHost host)
                {
                int idx = -1;

                // tag may be int or string
                if (host.Tag is int i)
                    idx = i;
                else if (host.Tag is string s && int.TryParse(s, out int parsed))
                    idx = parsed;

                if (idx >= 0)
                    {
                    SetActiveVideo(idx);

                    // Double-click toggles fullscreen
                    if (e.ClickCount == 2)
                        {
                        HandleTileDoubleClick(idx);
                        e.Handled = true;
                        }
                    }
                }
            }

        // ===================== Downloads UI ========================

        private void BtnSettings_Click(object sender, RoutedEventArgs e)
        {
            // Owned by this window and shown modally, so the main window waits until it closes.
            var dlg = new SettingsDialog { Owner = this };
            dlg.ShowDialog();
        }

        /// <summary>
        /// Subscribes twice: once to refresh the badge when the collection changes, and once to
        /// attach a progress handler to each newly added entry. Only entries added after this runs
        /// get that handler, and each call adds another pair of handlers.
        /// </summary>
        private void InitDownloadButton()
            {
            // Update badge whenever downloads change
            DownloadManager.Downloads.CollectionChanged += (s, e) => UpdateDownloadBadge();

            // Also update when each download's percent changes
            DownloadManager.Downloads.CollectionChanged += (s, e) =>
            {
                if (e.NewItems != null)
                    foreach (DownloadEntry d in e.NewItems)
                        d.PropertyChanged += (_, __) => UpdateDownloadBadge();
            };
            }

        private void UpdateDownloadBadge()
            {
            // The work goes through the dispatcher, so the badge can be refreshed from whichever
            // thread raised the event. The badge is hidden when there are no active downloads.
            Dispatcher.InvokeAsync(() =>
            {
                int n = DownloadManager.ActiveCount;
                DownloadBadgeText.Text = n.ToString();
                DownloadBadge.Visibility = (n > 0) ? Visibility.Visible : Visibility.Collapsed;
            });
            }

        /// <summary>
        /// The popup is built on first use and reused afterwards. Each click toggles it between
        /// open and closed.
        /// </summary>
        private void BtnDownloads_Click(object sender, RoutedEventArgs e)
            {
            // Lazily build popup once
            if (_downloadPopup == null)
                _downloadPopup = BuildDownloadPopup();

            // Toggle open/close
            _downloadPopup.IsOpen = !_downloadPopup.IsOpen;
            }

        }
    }
