/*
 * Handles the window chrome, the playback transport buttons, audio, download and the seek slider
 * for whichever screen slot `_activeScreenIndex` selects. Every handler looks up that slot in
 * per-screen dictionaries (`_playHandles`, `_lastPlayback`, `_isPaused`, `_audio`,
 * `_uiWindowBegin`/`_uiWindowEnd`, `_currentClock`, `_lastTickUtc`). Play/pause and mute try the
 * XCloud SDK handle first and fall back to a VLC media player for RTSP slots. Seeking maps the
 * slider's 0–100 value onto the slot's time window. `_programmaticSet` is raised around
 * code-driven slider moves so `SeekSlider_ValueChanged` does not record them as user seeks, and
 * `_suppressUiUntil` gets a 300 ms deadline after each seek.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using LibVLCSharp.Shared;
using BriroLix;
using RenraTo.Models;
using RenraTo.Services;
using Button = System.Windows.Controls.Button;
using MessageBox = System.Windows.MessageBox;

namespace RenraTo
{
    
    public partial class MainWindow : Window
    {
        #region Event tags

        /// <summary>
        /// Works out a one-character event tag by reflection. A non-blank `EventType` string
        /// property wins, and its first character is uppercased. Otherwise the first `[x]` in
        /// `FileName` whose x is a letter or digit is used. Anything else, including a null item
        /// (`GetType` throws and is swallowed), yields 'R'.
        /// </summary>
        private static char ExtractEventTag(object s)
        {
            // 1) Prefer explicit EventType if the item exposes it
            try
            {
                var prop = s.GetType().GetProperty("EventType");
                if (prop != null)
                {
                    string et = prop.GetValue(s) as string;
                    if (!string.IsNullOrWhiteSpace(et))
                        return char.ToUpperInvariant(et[0]);
                }
            } catch { /* item may not have EventType */ }

            // 2) Otherwise infer from file-name tag like [Z]
            try
            {
                // A missing property or a non-string value becomes "", so the scan loop below
                // never runs and the method falls through to 'R'.
                string fname = s.GetType().GetProperty("FileName")?.GetValue(s) as string ?? "";
                // take the first bracketed single-character tag
                for (int i = fname.IndexOf('['); i >= 0 && i + 2 < fname.Length; i = fname.IndexOf('[', i + 1))
                {
                    // pattern: [C]
                    if (fname[i + 2] == ']')
                    {
                        // Example: "a[bc][z].mp4" fails at the first '[' (index 3 is 'c', not
                        // ']'), then matches at index 4, giving 'Z'. A tag like "[_]" is skipped
                        // because '_' is not a letter or digit.
                        char c = fname[i + 1];
                        if (char.IsLetterOrDigit(c)) return char.ToUpperInvariant(c);
                    }
                }
            }
            catch { /* ignore */ }

            // 3) Fallback
            return 'R';
        }

        #endregion
        #region Initialization, Load and Close

        /// <summary>
        /// A double left-click toggles maximize/restore instead of dragging, and the null event
        /// args are never read by that handler. Exceptions from DragMove are swallowed.
        /// </summary>
        private void TitleBar_DragMove(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left) return;
            if (e.ClickCount == 2) { BtnMaxRestore_Click(sender, null); return; }
            try { DragMove(); } catch { /* ignore drag race */ }
        }

        private void TitleBar_ShowSystemMenu(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Right) return;
            // ShowSystemMenu expects screen coordinates, so the click point is converted from
            // window-relative ones.
            var p = PointToScreen(e.GetPosition(this));
            SystemCommands.ShowSystemMenu(this, p);
        }

        private void BtnMin_Click(object sender, RoutedEventArgs e) =>
            SystemCommands.MinimizeWindow(this);

        /// <summary>
        /// Uses the Restore button's glyph as the maximize state. "🗗" means the window is currently
        /// maximized, so it goes back to a normal 1400x800 window. Any other content maximizes by
        /// borderless sizing to the work area rather than WindowState.Maximized.
        /// </summary>
        private void BtnMaxRestore_Click(object sender, RoutedEventArgs e)
        {
            if (Restore.Content as string == "🗗")
            {
                WindowState = WindowState.Normal;
                Height = 800;
                Width = 1400;

                Restore.Content = "▢";
                Restore.ToolTip = "Maximize";
                return;
            }

            // WorkArea excludes the taskbar, so the enlarged window leaves it visible.
            var wa = SystemParameters.WorkArea;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowState = WindowState.Normal;
            Left = wa.Left; Top = wa.Top; Width = wa.Width; Height = wa.Height;

            Restore.Content = "🗗";
            Restore.ToolTip = "Restore Down";
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) =>
            SystemCommands.CloseWindow(this);

        protected override void OnStateChanged(EventArgs e) =>
            base.OnStateChanged(e);

        private void BtnReportBug_Click(object sender, RoutedEventArgs e)
        {
            // Modal dialog owned by this window, sharing the email service and `_sheets` instance
            // held here.
            var win = new BugReport(_emailService, _sheets) { Owner = this };
            win.ShowDialog();
        }

        private void BtnAbout_Click(object sender, RoutedEventArgs e)
        {
            var win = new About { Owner = this };
            win.ShowDialog();
        }


        private void DeviceTab_Checked(object sender, RoutedEventArgs e)
        {
        }

        private void StorageTab_Checked(object sender, RoutedEventArgs e)
        {

        }

        #endregion

        /// <summary>
        /// Succeeds only when the active slot has both a positive SDK handle and recorded playback
        /// metadata. On failure it zeroes both outputs and shows the message box itself, so callers
        /// just return.
        /// </summary>
        private bool TryGetActiveHandle(out long h, out PlaybackResponse meta)
        {
            var scr = _activeScreenIndex;

            if (_playHandles.TryGetValue(scr, out h) && h > 0 &&
                _lastPlayback.TryGetValue(scr, out meta))
                return true;

            h = 0; meta = null;
            MessageBox.Show("No active playback on selected screen.");
            return false;
        }

        // === Button handlers ===
        private void PlayPauseBtn_Click(object sender, RoutedEventArgs e)
        {
            // The SDK path is checked before VLC, so a slot with a live SDK handle never reaches
            // the VLC branch.
            int scr = _activeScreenIndex;

            // 1) XCloud SDK path
            if (_playHandles.TryGetValue(scr, out var handle) && handle > 0 &&
                _lastPlayback.TryGetValue(scr, out var _meta))
            {
                // A slot with no `_isPaused` entry counts as playing, so the first click pauses
                // it.
                bool paused = _isPaused.ContainsKey(scr) && _isPaused[scr];
                try
                {
                    // `_isPaused` and the glyph change only after `PausePlayback` returns; if it
                    // throws, the recorded state stays as it was.
                    _svc.PausePlayback(handle, pause: !paused);
                    _isPaused[scr] = !paused;
                    PlayPauseBtn.Content = !paused ? "▶" : "⏸";
                    if (!_isPaused[scr]) _lastTickUtc[scr] = DateTime.UtcNow;
                }
                catch (Exception ex)
                {
                    _logger.LogError("Pause/Resume failed: ", ex);
                    MessageBox.Show("Pause/Resume failed: " + ex.Message);
                }
                return;
            }

            // 2) VLC path (RTSP)
            var vlc = GetActiveVlcPlayer();
            // VLC path, used for RTSP slots. The player's own IsPlaying decides the direction, and
            // no pause state is stored here.
            if (vlc != null)
            {
                if (vlc.IsPlaying)
                {
                    vlc.Pause();
                    PlayPauseBtn.Content = "▶";
                }
                else
                {
                    vlc.Play();
                    PlayPauseBtn.Content = "⏸";
                }
                return;
            }

            MessageBox.Show("No active playback on selected screen.");
        }

        private void SkipBackBtn_Click(object sender, RoutedEventArgs e)
        {
            // Ten seconds back from the current position, delegated to SeekRelative.
            SeekRelative(TimeSpan.FromSeconds(-10));
        }

        private void SkipForwardBtn_Click(object sender, RoutedEventArgs e)
        {
            SeekRelative(TimeSpan.FromSeconds(+10));
        }

        /// <summary>
        /// Returns the first registration's `PlayBacksystemPath` when it is non-blank, without
        /// checking that it exists. Otherwise it returns the executing assembly's folder.
        /// </summary>
        private static string GetDownloadsFolder()
        {
            var reg = DeviceDbService.GetAllRegistrations().FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(reg?.PlayBacksystemPath))
            {
                return reg.PlayBacksystemPath;
            }
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!;
        }

        /// <summary>
        /// Builds a file name and request from the active slot's last playback window and starts an
        /// asynchronous download. Exceptions thrown while setting this up are only logged, with no
        /// message shown.
        /// </summary>
        private void DownloadBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!_lastPlayback.TryGetValue(_activeScreenIndex, out var meta))
                {
                    MessageBox.Show("Nothing to download for this screen.");
                    return;
                }

                var deviceId = meta.DeviceId;
                var reg = DeviceDbService.GetAllRegistrations().FirstOrDefault();

                // Prefer the PlayBacksystemPath from settings; otherwise the app folder.
                string folder = "";
                // Folder choice: an existing non-blank path is used as is. A blank or missing one
                // goes through `GetDownloadsFolder`, which still returns a non-blank nonexistent
                // path; CreateDirectory then attempts to create it. A null path goes straight to
                // the app folder.
                if (reg?.PlayBacksystemPath != null)
                {
                    folder = !string.IsNullOrWhiteSpace(reg?.PlayBacksystemPath)
                                    && Directory.Exists(reg.PlayBacksystemPath)
                                ? reg.PlayBacksystemPath
                                : GetDownloadsFolder();
                }
                else
                {
                    folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!;
                }

                // Falls back to ".avi" both when no registration or format exists and when the
                // stored format is blank.
                var extension = reg?.VideoFileFormat ?? ".avi";
                
                if (string.IsNullOrWhiteSpace(extension)) extension = ".avi";


                try { Directory.CreateDirectory(folder); } catch { /* best effort */ }

                var baseName =
                    $"{deviceId}_{meta.BeginTime:yyyyMMdd_HHmmss}_{meta.EndTime:yyyyMMdd_HHmmss}";
                // Example: device "cam 1" gives "cam_1_<begin yyyyMMdd_HHmmss>_<end
                // yyyyMMdd_HHmmss>". Whitespace and the characters Windows forbids in file names
                // become '_'.
                baseName = System.Text.RegularExpressions.Regex.Replace(baseName, @"[<>:""/\\|?*\s]", "_");

                var outputPath = Path.Combine(folder, baseName + extension);

                _ = Path.Combine(folder, baseName + extension); // expected final path

                // Build a download request using the same time window/channel as playback.
                meta.FileName = baseName + extension;
                // The request names the raw file with ".h264", while `OutputPath` and
                // `meta.FileName` carry the configured extension.
                var dlReq = new DownloadRequest
                {
                    Channel = meta.Channel,
                    StreamType = meta.StreamType,
                    BeginTime = meta.BeginTime,
                    EndTime = meta.EndTime,
                    FileName = baseName + ".h264",
                    OutputPath = outputPath
                };

                // UI: show progress
                DownloadProgressBar.Visibility = Visibility.Visible;
                // The bar is indeterminate from the start; any later progress display is left to
                // `StartDownloadAndTrackAsync`.
                DownloadProgressBar.IsIndeterminate = true;

                // Start the download and track its progress
                _ = StartDownloadAndTrackAsync(deviceId, dlReq);
            }
            catch (Exception ex)
            {
                _logger.LogError("[DownloadBtn_Click();] ERROR", ex);
            }
        }

        /// <summary>
        /// The Overlay's visibility is the fullscreen flag. Entering shows the active slot alone in
        /// Overlay and hides the grid; leaving reverses it. The button glyph and tooltip always
        /// name the mode a click will switch to.
        /// </summary>
        private void FullscreenBtn_Click(object sender, RoutedEventArgs e)
        {
            if (Overlay.Visibility == Visibility.Visible)
            {
                
                ExitFullscreen();

                
                Overlay.Visibility = Visibility.Collapsed;
                GridView.Visibility = Visibility.Visible;

                
                FullscreenBtn.Content = "☐";
                FullscreenBtn.ToolTip = "FullScreen";
            }
            else
            {
                
                EnterFullscreen(_activeScreenIndex);

                Overlay .Visibility = Visibility.Visible;
                GridView.Visibility = Visibility.Collapsed;

                FullscreenBtn.Content = "⿻";
                FullscreenBtn.ToolTip = "MultipleScreen";
            }
        }
        // Helper: apply current per-slot audio
        private void ApplyVolumeToSlot(int idx)
        {
            // Sends the slot's effective level to the SDK. Muted gives 0, otherwise Volume is
            // clamped to 0–100, so 130 becomes 100 and -5 becomes 0. Slots without an audio entry
            // or with a handle ≤ 0 are skipped, and SDK failures are logged only.
            if (!_audio.TryGetValue(idx, out var a) || a.Handle <= 0) return;

            int eff = a.Muted ? 0 : Math.Clamp(a.Volume, 0, 100);
            try
            {
                XCloudSdk.XCloudSDK_Play_PlaySound(a.Handle, eff, 0);                   // level
            }
            catch (Exception ex)
            {
                _logger.LogError($"Audio control failed for slot {idx}: {ex.Message}", null);
            }
        }

        // Helper: reflect current mute state on the bottom-left button
        private void SyncAudioUi(int idx)
        {
            // For an RTSP slot with a VLC player, that player's Mute is shown. Otherwise the SDK
            // audio entry decides, and a slot with neither shows the unmuted glyph.
            if (_playbackType.GetValueOrDefault(idx) == PlaybackType.RtspStream &&
                _mediaPlayers != null && idx >= 0 && idx < _mediaPlayers.Length)
            {
                var vlc = _mediaPlayers[idx];
                if (vlc != null)
                {
                    MuteBtn.Content = vlc.Mute ? "🔇" : "🔊";
                    return;
                }
            }
            // SDK path
            if (_audio.TryGetValue(idx, out var a))
            {
                MuteBtn.Content = a.Muted ? "🔇" : "🔊";
                return;
            }
            MuteBtn.Content = "🔊";
        }

        private void MuteBtn_Click(object sender, RoutedEventArgs e)
        {
            // Toggles mute on the active slot, trying the SDK audio entry first and the VLC player
            // for RTSP second, and records the result in `_videoStates`. Slots matching neither
            // path are left unchanged.
            int scr = _activeScreenIndex;
            
            // SDK path
            if (_audio.TryGetValue(scr, out var a) && a.Handle > 0)
            {
                a.Muted = !a.Muted;
                // The toggled entry is stored back into `_audio` before `ApplyVolumeToSlot` reads
                // it from there.
                _audio[scr] = a;
                _videoStates[scr].IsMuted = a.Muted;
                MuteBtn.Content = a.Muted ? "🔇" : "🔊";
                ApplyVolumeToSlot(scr);
                return;
            }

            // VLC path
            if (_playbackType.GetValueOrDefault(scr) == PlaybackType.RtspStream)
            {
                // Only the upper bound is checked before indexing the VLC player array.
                if (_mediaPlayers != null && scr < _mediaPlayers.Length)
                {
                    var vlc = _mediaPlayers[scr];
                    if (vlc != null)
                    {
                        vlc.Mute = !vlc.Mute;
                        _videoStates[scr].IsMuted = vlc.Mute;
                        MuteBtn.Content = vlc.Mute ? "🔇" : "🔊";
                        // Mirrors the VLC mute state into any `_audio` entry so both records of
                        // the slot agree.
                        if (_audio.TryGetValue(scr, out var ar))
                        {
                            ar.Muted = vlc.Mute;
                            _audio[scr] = ar;
                        }
                    }
                }
                return;
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);

            // Iterates over a snapshot of the handles, and swallows each stop failure so one bad
            // handle does not keep the rest running after close.
            foreach (var kv in _playHandles.ToList())
            {
                try { _svc.StopPlayback(kv.Value);
                    
                }
                catch { }
            }
        }

        public PlaybackRequest? SelectedPlaybackRequest { get; private set; } = null;

        #region Seek bar
        /// <summary>
        /// Reading Handle on a WinForms control creates its native window if it does not exist yet.
        /// This guarantees a real child HWND that the SDK can render into.
        /// </summary>
        private IntPtr GetScreenHwnd(int i)
        {
            var p = _panels[i];

            // Force creation of the native HWND
            if (!p.IsHandleCreated) _ = p.Handle;

            return p.Handle; // actual child HWND for XCloud to draw into
        }

        /// <summary>
        /// Refreshes the time labels on every change. For user changes it then records the
        /// requested position in `_pendingSeekPercent` (0–100). Example: Value 25 over a 60-minute
        /// window records 25. Nothing is stored if the active slot has no window or its end is not
        /// after its begin.
        /// </summary>
        private void SeekSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // refresh the time text
            UpdateSliderTimeLabels();

            // if we set Value programmatically, don't seek
            if (_programmaticSet) return;

            if (!_uiWindowBegin.TryGetValue(_activeScreenIndex, out var begin)) return;
            if (!_uiWindowEnd.TryGetValue(_activeScreenIndex, out var end)) return;
            if (end <= begin) return;

            double pct = SeekSlider.Value / 100.0;
            var target = begin + TimeSpan.FromTicks((long)((end - begin).Ticks * pct));

            // remember requested %
            _pendingSeekPercent = pct * 100.0;
        }

        /// <summary>
        /// Walks up the visual tree starting at `current` itself. It returns the nearest element of
        /// type T, or null when the root is passed or `current` is null.
        /// </summary>
        private static T FindAncestor<T>(DependencyObject current) where T : DependencyObject
        {
            for (; current != null; current = VisualTreeHelper.GetParent(current))
                if (current is T t) return t;
            return null;
        }

        /// <summary>
        /// `PART_Track` is the named template part of a Slider; this returns null if the template
        /// is not applied or lacks that part.
        /// </summary>
        private static System.Windows.Controls.Primitives.Track GetSliderTrack(Slider s)
        {
            return s.Template?.FindName("PART_Track", s) as Track;
        }

        /// <summary>
        /// True for a click on the thumb or on any visual inside it.
        /// </summary>
        private static bool IsClickOnThumb(object originalSource)
        {
            return FindAncestor<Thumb>(originalSource as DependencyObject) != null;
        }

        /// <summary>
        /// A click on the thumb starts a drag seek. A click elsewhere on the track jumps straight
        /// to that point. Setting Value first lets `SeekSlider_ValueChanged` record the pending
        /// percent before `SeekFromSlider` runs. Marking the event handled stops the slider's
        /// default page-by-LargeChange step. With no track found, it falls back to drag mode.
        /// </summary>
        private void SeekSlider_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (!_lastPlayback.TryGetValue(_activeScreenIndex, out var meta)) return;

                var slider = (Slider)sender;

                if (IsClickOnThumb(e.OriginalSource))
                {
                    _isUserSeeking = true;   // allow dragging
                    return;
                }

                var track = GetSliderTrack(slider);
                if (track != null)
                {
                    var pos = e.GetPosition(slider);
                    var val = track.ValueFromPoint(pos);
                    val = Math.Max(slider.Minimum, Math.Min(slider.Maximum, val));
                    slider.Value = val;
                    SeekFromSlider();
                    e.Handled = true;
                    UpdateSliderTimeLabels();
                    _suppressUiUntil = DateTime.UtcNow.AddMilliseconds(300);
                }
                else
                {
                    _isUserSeeking = true;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("[SeekSlider_PreviewMouseLeftButtonDown();] ERROR", ex);
            }

        }

        /// <summary>
        /// Ends any drag and seeks to wherever the slider was released, again blocking the default
        /// slider handling.
        /// </summary>
        private void SeekSlider_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _isUserSeeking = false;
            SeekFromSlider();
            e.Handled = true;
        }

        /// <summary>
        /// Seeks a slot to `target`. Local files are sought by fraction of the slot's window
        /// through the SDK. Other types move the clock and slider at once and hand off to
        /// `FallbackRestartAtTime`. Both paths finish by setting the 300 ms suppression deadline
        /// and restamping `_lastTickUtc`.
        /// </summary>
        private void SeekTo(long handle, int screen, DateTime target)
        {
            try
            {
                if (_playbackType.GetValueOrDefault(screen, PlaybackType.None) == PlaybackType.LocalFile)
                {
                    try
                    {
                        // Map target time -> [0..1] of the file's playback window
                        if (!_uiWindowBegin.TryGetValue(screen, out var windowBegin) ||
                            !_uiWindowEnd.TryGetValue(screen, out var windowEnd) ||
                            windowEnd <= windowBegin)
                        {
                            // Thrown into the catch just below, so a missing or empty window shows
                            // the error dialog instead of seeking.
                            throw new InvalidOperationException("Local file seek window not initialized.");
                        }

                        if (target < windowBegin) target = windowBegin;
                        if (target > windowEnd) target = windowEnd;

                        var durSec = (windowEnd - windowBegin).TotalSeconds;
                        var offSec = (target - windowBegin).TotalSeconds;
                        // Example: a 10-minute window with target 2 min 30 s in gives 150 / 600 =
                        // 0.25. Because target was clamped above, the result stays within 0–1.
                        double percent = durSec <= 0 ? 0 : (offSec / durSec); // [0..1]

                        // Seek via the SDK
                        _svc.SeekLocalFilePosition(handle, percent);

                        // Update local clock so UI smoothly continues
                        _currentClock[screen] = target;

                        if (_uiWindowBegin.TryGetValue(screen, out var beginUi) &&
                            _uiWindowEnd.TryGetValue(screen, out var endUi) && endUi > beginUi)
                        {
                            // `_programmaticSet` is raised around the assignment so
                            // `SeekSlider_ValueChanged` skips recording a pending seek, and
                            // `finally` clears it even if the assignment throws.
                            var pct = (target - beginUi).TotalSeconds / (endUi - beginUi).TotalSeconds * 100.0;
                            _programmaticSet = true;
                            try { SeekSlider.Value = Math.Min(100, Math.Max(0, pct)); }
                            finally { _programmaticSet = false; }
                        }

                        UpdateSliderTimeLabels();
                        _suppressUiUntil = DateTime.UtcNow.AddMilliseconds(300);
                        _lastTickUtc[screen] = DateTime.UtcNow;
                        return;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError("Local file seek failed", ex);
                        System.Windows.MessageBox.Show(
                            "Local file seek failed: " + ex.Message,
                            "Seek error",
                            System.Windows.MessageBoxButton.OK,
                            System.Windows.MessageBoxImage.Error);
                        // A failed local seek returns here so it never falls through to the
                        // restart path used for other playback types.
                        return; // IMPORTANT: don't continue to XCloud
                    }
                }

                // 1) Tentatively update the clock for instant UI feedback
                _currentClock[screen] = target;

                // 2) Move the slider immediately to the target %
                if (_uiWindowBegin.TryGetValue(screen, out var begin) &&
                    _uiWindowEnd.TryGetValue(screen, out var end) && end > begin)
                {
                    // Same 0–100 mapping as the local path, but `target` is not clamped here, so
                    // the Math.Min/Max keeps the slider in range for targets outside the window.
                    var pct = (target - begin).TotalSeconds / (end - begin).TotalSeconds * 100.0;
                    _programmaticSet = true;
                    try { SeekSlider.Value = Math.Min(100, Math.Max(0, pct)); }
                    finally { _programmaticSet = false; }
                }
                UpdateSliderTimeLabels();

                // 3) Suppress UI base for a short moment so Tick() doesn’t immediately override.
                _suppressUiUntil = DateTime.UtcNow.AddMilliseconds(300);

                FallbackRestartAtTime(screen, target);


                // 4) Reset wall-clock tick so elapsed math is clean
                _lastTickUtc[screen] = DateTime.UtcNow;
            }
            catch (Exception ex)
            {
                _logger.LogError("[SeekTo();] ERROR", ex);
            }
            
        }


        #endregion


      
    }
}
