/*
 * Handles seeking and local-file playback for the main window's per-screen video grid. It restarts
 * remote playback at a clicked time, and a 500 ms dispatcher timer advances a per-screen UI clock
 * that drives the seek slider. Relative seeks pause the playback, seek and then resume it; local
 * files are opened through the service and given a made-up timeline sized from their duration.
 * Stopping a tile tears down its state, and clip marking queues a download. All of these share
 * per-screen dictionaries keyed by screen index, such as handles, last response, UI window, clock,
 * paused flag, audio slot and playback type: starters fill them, StopRecordFile removes them, and
 * the slider math treats the UI window as its 0..100 range.
 */
using LibVLCSharp.Shared;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using RenraTo;
using RenraTo.Models;
using RenraTo.Properties;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using System.Windows.Media;
using System.Windows.Threading;

namespace RenraTo
{
    public partial class MainWindow : Window
    {


        /// <summary>
        /// Restarts a screen's playback so that it begins just before target. Bounds come from the
        /// UI window if it is valid, otherwise from the last response's parsed times. The old
        /// handle is stopped and a new request runs from target minus 2 s, clamped to the window
        /// start, up to the window end. Handles, response, speed, audio, clock and slider are then
        /// moved to the new handle. Any exception is logged and leaves whatever state was already
        /// changed.
        /// </summary>
        private void FallbackRestartAtTime(int screen, DateTime target)
        {
            try
            {
                // Without a previous response there is no device, channel or stream type to
                // restart with, so the call does nothing.
                if (!_lastPlayback.TryGetValue(screen, out var prev)) return;

                // Use UI window as truth for bounds
                if (!(_uiWindowBegin.TryGetValue(screen, out var winB) && _uiWindowEnd.TryGetValue(screen, out var winE) && winE > winB))
                {
                    // A failed parse leaves DateTime.MinValue, so if both strings fail the range
                    // is empty and the check below returns.
                    DateTime.TryParse(prev.BeginTime, out winB);
                    DateTime.TryParse(prev.EndTime, out winE);
                    if (winE <= winB) return;
                }

                // 2s before target, clamp to window
                var begin = target.AddSeconds(-2.0);
                // Example: window starts at 10:00:00 and target is 10:00:01; the computed 09:59:59
                // is clamped to 10:00:00.
                if (begin < winB) begin = winB;

                // The restarted range ends at the window end in both branches of this expression.
                var end = winE > target.AddMinutes(30) ? winE : winE;

                // Stop then restart
                try { if (_playHandles.TryGetValue(screen, out var p) && p > 0) _svc.StopPlayback(p); } catch { }

                // The new playback renders into the same screen window the old one used.
                var hwnd = GetScreenHwnd(screen);

                // Times use the "yyyy-MM-dd HH:mm:ss" form that the timer and the seek code parse
                // back with DateTime.TryParse.
                var req = new PlaybackRequest
                {
                    Channel = prev.Channel,
                    StreamType = prev.StreamType,
                    BeginTime = begin.ToString("yyyy-MM-dd HH:mm:ss"),
                    EndTime = end.ToString("yyyy-MM-dd HH:mm:ss"),
                    FileName = ""
                };

                // If this throws, the old handle has already been stopped and the catch below only
                // logs the error.
                var resp = _svc.StartPlayback(prev.DeviceId, req, hwnd);
                // The new handle replaces the old one so that later pause, seek and stop calls act
                // on the restarted playback.
                _playHandles[screen] = resp.PlaybackHandle;
                // The stored response now carries the shifted begin time, and the timer reads this
                // response's begin and end for its slider math.
                _lastPlayback[screen] = resp;
                // Reapplies the screen's chosen speed to the new handle.
                ApplySpeedToScreen(screen);

                // Rebind audio + volume
                if (_audio.TryGetValue(screen, out var s))
                {
                    // The slot is written back after its handle changes, then the volume is
                    // reapplied so it targets the new handle.
                    s.Handle = (int)resp.PlaybackHandle;
                    _audio[screen] = s;
                    ApplyVolumeToSlot(screen);
                }

                // Keep UI clock/slider exactly at the clicked time
                _currentClock[screen] = target;
                // Example: window 10:00 to 11:00 and target 10:15 give 900 / 3600 × 100 = 25,
                // clamped to 0..100.
                if (_uiWindowBegin.TryGetValue(screen, out var ub) && _uiWindowEnd.TryGetValue(screen, out var ue) && ue > ub)
                {
                    var newSliderValue = (target - ub).TotalSeconds / (ue - ub).TotalSeconds * 100.0;
                    // Raised so the slider's change handling can tell this set from a user drag,
                    // and lowered in finally even if the set throws.
                    _programmaticSet = true;
                    try { SeekSlider.Value = Math.Min(100, Math.Max(0, newSliderValue)); }
                    finally { _programmaticSet = false; }
                }

                // For tiles: force rebind to new handle so they stop “waiting” on old one
                RebindAudioHandle(screen, resp.PlaybackHandle);

                // The tick reference time is reset to now for the new handle.
                _lastTickUtc[screen] = DateTime.UtcNow;
            }
            catch(Exception ex)
            {
                // Errors are only logged; the user gets no message.
                _logger.LogError($"[FallbackRestartAtTime();] ERROR", ex);
            }
        }

        /// <summary>
        /// Points a screen's audio slot at a new playback handle and reapplies its volume. Screens
        /// without an audio slot are left unchanged.
        /// </summary>
        private void RebindAudioHandle(int screen, long newHandle)
        {
            if (_audio.TryGetValue(screen, out var slot))
            {
                slot.Handle = (int)newHandle;
                _audio[screen] = slot;
                ApplyVolumeToSlot(screen);
            }
        }


        /// <summary>
        /// Creates and starts the UI timer once; later calls return at once because _timer is
        /// already set. The timer is a DispatcherTimer, so its tick runs on the dispatcher thread
        /// and can touch SeekSlider directly. Each tick advances only the active screen's clock and
        /// slider. Failures while creating it are logged.
        /// </summary>
        private void EnsureUiTimer()
        {
            try
            {

                if (_timer != null) return;
                _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
                _timer.Tick += (s, e) =>
                {
                    // The index is read on each tick, so only the screen that is active at that
                    // moment advances. Other screens' clocks stay frozen until they become active.
                    int screen = _activeScreenIndex;

                    // Pause → don’t advance or write
                    if (_isPaused.ContainsKey(screen) && _isPaused[screen]) return;
                    // Skipping while the user drags keeps the timer from fighting the thumb
                    // position.
                    if (_isUserSeeking) return;

                    if (!_lastPlayback.TryGetValue(screen, out var resp)) return;
                    // Each tick adds the timer interval (500 ms) times the screen's speed factor to
                    // the clock. With no clock entry yet, nothing advances.
                    if (!_currentClock.TryGetValue(screen, out var cur)) return;

                    // Advance UI clock by real elapsed
                    _currentClock[screen] = cur + TimeSpan.FromMilliseconds(_timer.Interval.TotalMilliseconds * GetSpeedMultiplier(screen));

                    // Drive slider from window
                    if (DateTime.TryParse(resp.BeginTime, out var b) && DateTime.TryParse(resp.EndTime, out var e2) && e2 > b)
                    {
                        // Bounds here come from the response strings, not the UI window. Example:
                        // response 10:00 to 10:20 with the clock at 10:05 gives 300 / 1200 × 100 =
                        // 25.
                        var pct = (_currentClock[screen] - b).TotalSeconds / (e2 - b).TotalSeconds * 100.0;
                        pct = Math.Min(100, Math.Max(0, pct));
                        SeekSlider.Value = pct;
                    }
                };
                // The timer keeps running for the window's lifetime; nothing here stops it.
                _timer.Start();

            }
            catch(Exception ex)
            {
                _logger.LogError($"[EnsureUiTimer();] ERROR", ex);
            }
        }

        /// <summary>
        /// Moves the active screen's playback by delta within its UI window. The start point is the
        /// current clock, else the response begin time, else the window start. Example: clock
        /// 10:00:50, delta +30 s and window end 10:01:00 give a target clamped to 10:01:00. Running
        /// playback is paused around the seek and resumed afterwards; paused playback stays paused.
        /// </summary>
        private void SeekRelative(TimeSpan delta)
        {
            try
            {
                // Returns without action when no active handle and response are found.
                if (!TryGetActiveHandle(out var handle, out var resp)) return;
                int screen = _activeScreenIndex;

                // playing by file does not support seek
                if (_playbackType.GetValueOrDefault(screen, PlaybackType.None) == PlaybackType.RemoteByFile)
                {
                    // File-based remote playback is refused with a message before any state
                    // changes.
                    MessageBox.Show("This playback mode does not support skip/seek (playing by file).");
                    return;
                }

                // UI window (truth)
                if (!(_uiWindowBegin.TryGetValue(screen, out var b) &&
                      _uiWindowEnd.TryGetValue(screen, out var e) && e > b))
                {
                    // Without a valid UI window there are no bounds to clamp to, so the seek is
                    // refused.
                    MessageBox.Show("Seek window missing.");
                    return;
                }

                // Compute target
                if (!_currentClock.TryGetValue(screen, out var nowClock))
                    nowClock = DateTime.TryParse(resp?.BeginTime, out var cb) ? cb : b;

                var target = nowClock + delta;
                if (target < b) target = b;
                if (target > e) target = e;

                // The guard is set only after every validation, so an early return above cannot
                // leave it stuck, and finally below always clears it.
                if (_seekingNow) return; // dead-simple guard against double clicks
                _seekingNow = true;

                // Remember state
                bool wasPaused = _isPaused.ContainsKey(screen) && _isPaused[screen];

                try
                {
                    // If we’re currently RUNNING, pause first so Seek works on SDK
                    if(!wasPaused)
                    {
                        // A failure to pause is ignored and the seek is still tried.
                        try { _svc.PausePlayback(handle, true); } catch { }
                        // Waits 40 ms between the pause and the seek, and 30 ms before resuming
                        // below; both waits block the calling thread.
                        Thread.Sleep(40);
                    }

                    // If SeekTo throws, the resume step is skipped and the catch below logs the
                    // error and shows it.
                    SeekTo(handle, screen, target);

                    // Resume ONLY if previously running
                    if(!wasPaused)
                    {
                        Thread.Sleep(30);
                        try
                        {
                            _svc.PausePlayback(handle, false);
                            // The paused flag is updated for the seeked screen, but the button is
                            // changed only if that screen is still the active one.
                            _isPaused[screen] = false;
                            if(_activeScreenIndex == screen)
                                PlayPauseBtn.Content = "⏸";
                        }
                        catch(Exception ex)
                        {
                            _logger.LogError($"[SeekRelative] Resume after seek failed on screen {screen}", ex);
                        }
                    }
                    else
                    {
                        // A screen that was paused before the seek is recorded as paused again and
                        // its button shows play.
                        _isPaused[screen] = true;
                        if(_activeScreenIndex == screen)
                            PlayPauseBtn.Content = "▶";
                    }
                }
                catch(Exception ex)
                {
                    _logger.LogError($"[SeekRelative] Seek failed on screen {screen}", ex);
                    // Seek errors are shown to the user as well as logged, unlike failures in the
                    // outer catch.
                    System.Windows.MessageBox.Show("Seek failed: " + ex.Message, "Seek error",
                                                   MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    // Cleared here so the next click can seek even if this one failed.
                    _seekingNow = false;
                }
            }
            catch(Exception ex)
            {
                _logger.LogError($"[SeekRelative();] ERROR", ex);
            }
        }

        /// <summary>
        /// Opens the last downloaded file with the shell's associated application. Shell execute is
        /// needed for a document path rather than an executable. A missing or blank path shows a
        /// message; a launch failure is only logged.
        /// </summary>
        private void OpenDownloadedBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if(!string.IsNullOrWhiteSpace(_activeDownloadPath) && File.Exists(_activeDownloadPath))
                {
                    // Opens MP4 in the default video player (VLC/Mpc-hc etc. depending on user)
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = _activeDownloadPath,
                        UseShellExecute = true
                    });
                }
                else
                {
                    MessageBox.Show("File not found.");
                }
            }
            catch(Exception ex)
            {
                _logger.LogError($"Cannot open file:\n{ex.Message}", ex);
            }
        }

        /// <summary>
        /// Switches the time-range controls between file, time and face modes. An item whose tag
        /// matches none of the three changes nothing.
        /// </summary>
        private void ModeSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ModeSelector.SelectedItem is ComboBoxItem item)
            {
                // A string Tag wins; otherwise the item's displayed content text is used, which is
                // why both forms are matched below.
                var tag = (item.Tag as string) ?? item.Content?.ToString();

                // accept both the Tag AND the displayed Content text
                if (tag == "file" || tag == "📁 File")
                {
                    SinlgeSlider.Visibility = Visibility.Visible;
                    Timeline4.Visibility = Visibility.Collapsed;
                    syncPlay.Visibility = Visibility.Collapsed;
                }
                else if (tag == "time" || tag == "⏱ Time")
                {
                    SinlgeSlider.Visibility = Visibility.Collapsed;
                    Timeline4.Visibility = Visibility.Visible;
                    syncPlay.Visibility = Visibility.Visible;
                }
                else if (tag == "face" || tag == "🙂 Face")
                {
                    Timeline4.Visibility = Visibility.Collapsed;
                    SinlgeSlider.Visibility = Visibility.Collapsed;
                    syncPlay.Visibility = Visibility.Collapsed;
                }
            }
        }


        /// <summary>
        /// Selection changes are received here, but nothing is done with them.
        /// </summary>
        private void EventTypeSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        private void SyncPlayCheckBox_Click(object sender, RoutedEventArgs e)
        {
            // A null (indeterminate) check state counts as disabled.
            _isSyncPlayEnabled = SyncPlayCheckBox.IsChecked == true;
        }

        // === Find device from settings by IP and ensure SDK login for that device ===

        private DeviceInfo FindDeviceByIp(string ip)
        {
            // Looks up a saved device by IP in the JSON list kept in application settings,
            // comparing without regard to case. It returns null for empty settings, for no match,
            // or for any exception, including malformed JSON.
            try
            {
                var json = Settings.Default.DeviceData;
                if(string.IsNullOrWhiteSpace(json)) return null;

                // A JSON literal null deserializes to null, which is replaced by an empty list so
                // the lookup below still runs.
                var list = JsonConvert.DeserializeObject<List<DeviceInfo>>(json) ?? new List<DeviceInfo>();
                // If the same IP is saved twice, the first entry in the list wins.
                return list.FirstOrDefault(d => string.Equals(d.Ip, ip, StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns true once Login returns without throwing, and false after showing a message when
        /// no device is saved or the login fails. Null username or password is sent as an empty
        /// string.
        /// </summary>
        private bool EnsureSdkLoginForIp(string ip)
        {
            var dev = FindDeviceByIp(ip);
            if(dev == null)
            {
                MessageBox.Show(
                    $"No saved credentials found for device {ip}. Please add/update this device in LAN list first.",
                    "Login required", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            try
            {
                // Login is called on every call; nothing here checks for an existing session.
                _svc.Login(dev.Ip, dev.Username ?? string.Empty, dev.Password ?? string.Empty);
                return true;
            }
            catch(Exception ex)
            {
                _logger.LogError($"Login failed for device {ip}:\n{ex.Message}", ex);
                MessageBox.Show($"Login failed for device {ip}:\n{ex.Message}",
                    "SDK Login error", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        /// <summary>
        /// Makes one panel the visible one and marks its tab active. All three panels are collapsed
        /// first, and all four tabs are cleared and re-enabled. The chosen tab is then tagged
        /// "Active" for styling and disabled so it cannot be clicked again. RemoteTab has no panel
        /// in this set, so passing it with another panel only affects tab state.
        /// </summary>
        private void ShowPanel(Grid panelToShow, Button activeButton)
        {
            // Hide all panels
            LanPanel.Visibility = Visibility.Collapsed;
            StoragePanel.Visibility = Visibility.Collapsed;
            RtspPanel.Visibility = Visibility.Collapsed;

            // Show only the chosen one
            panelToShow.Visibility = Visibility.Visible;

            // Reset ALL tab styles
            LanTab.Tag = null;
            StorageTab.Tag = null;
            RtspTab.Tag = null;
            RemoteTab.Tag = null;

            LanTab.IsEnabled = true;
            StorageTab.IsEnabled = true;
            RtspTab.IsEnabled = true;
            RemoteTab.IsEnabled = true;

            // Apply purple style to the active tab
            activeButton.Tag = "Active";
            // Disabling the active tab stops repeat clicks on it.
            activeButton.IsEnabled = false;
        }

        /// <summary>
        /// Shows the LAN panel but changes only the LAN and storage tabs' enabled state. Tags and
        /// the RTSP and remote tabs are left as they are.
        /// </summary>
        private void ShowLanPanel()
        {
            LanPanel.Visibility = Visibility.Visible;
            RtspPanel.Visibility = Visibility.Collapsed;
            StoragePanel.Visibility = Visibility.Collapsed;

            LanTab.IsEnabled = false;
            StorageTab.IsEnabled = true;
        }

        /// <summary>
        /// Mirrors ShowLanPanel for the storage panel, with the same limited tab updates.
        /// </summary>
        private void ShowStoragePanel()
        {
            LanPanel.Visibility = Visibility.Collapsed;
            RtspPanel.Visibility = Visibility.Collapsed;
            StoragePanel.Visibility = Visibility.Visible;

            LanTab.IsEnabled = true;
            StorageTab.IsEnabled = false;
        }



        /// <summary>
        /// Goes through ShowPanel, so tab tags and enabled states are reset too.
        /// </summary>
        private void LanTab_Click(object sender, RoutedEventArgs e)
        {
            ShowPanel(LanPanel, LanTab);
        }

        private void StorageTab_Click(object sender, RoutedEventArgs e)
        {
            ShowPanel(StoragePanel, StorageTab);
        }

        // -----------------------
        // UI Handlers (optional)
        // -----------------------
        private void RtspTab_Click(object sender, RoutedEventArgs e)
        {
            // ShowPanel already made the RTSP panel visible.
            ShowPanel(RtspPanel, RtspTab);
            RtspPanel.Visibility = Visibility.Visible;
            // Dropdowns are reloaded on every click of the RTSP tab.
            LoadRtspDropdowns();
        }

        /// <summary>
        /// Changes only the tab tags used for styling; panel visibility and enabled states stay as
        /// they are.
        /// </summary>
        private void SetActiveTab(Button activeButton)
        {
            // Reset all
            LanTab.Tag = null;
            StorageTab.Tag = null;
            RtspTab.Tag = null;
            RemoteTab.Tag = null;

            // Set selected one
            activeButton.Tag = "Active";
        }

        // play from local storage 
        // ---------------------------

        private void PlayLocalFile(int slotIndex, string filePath)
        {
            // Plays a local file in a slot through the service's local player. It validates the
            // path and the slot range 0..15, stops any existing handle, and opens the file into
            // the slot's window. A timeline is then built that starts now and lasts the file's
            // duration. It is stored as a response with DeviceId "LOCAL_FILE", so the timer,
            // slider, seek and clip code treat it like any other playback. Failures show a message
            // and leave earlier slot state unchanged.
            try
            {
                if(string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                {
                    MessageBox.Show("File not found.");
                    return;
                }
                // Slots outside 0..15 are ignored without a message.
                if(slotIndex < 0 || slotIndex >= 16)
                    return;

                // Stop any existing playback on this slot
                if(_playHandles.TryGetValue(slotIndex, out var existing) && existing > 0)
                {
                    // Stop errors are ignored, and the handle is removed even if stopping failed.
                    try { _svc.StopPlayback(existing); } catch { }
                    _playHandles.Remove(slotIndex);
                }

                // Get HWND
                IntPtr hwnd = IntPtr.Zero;
                // An exception from GetScreenHwnd is treated like a missing window.
                try { hwnd = GetScreenHwnd(slotIndex); } catch { }
                if(hwnd == IntPtr.Zero)
                {
                    MessageBox.Show("No valid video window for this slot.");
                    return;
                }

                // ----------------------------------------------------
                // OPEN FILE WITH THE SDK'S LOCAL PLAYBACK
                // ----------------------------------------------------
                try
                {
                    // A handle of zero or less means the open failed, and nothing is stored.
                    long handle = _svc.OpenFilePlay(filePath, hwnd);
                    if(handle <= 0)
                    {
                        MessageBox.Show("SDK local playback open failed.");
                        return;
                    }

                    // Store handles
                    _playHandles[slotIndex] = handle;
                    _localFilePaths[slotIndex] = filePath;
                    _playbackType[slotIndex] = PlaybackType.LocalFile;

                    // ---------------------------------------------
                    // TIMELINE & WINDOW CONFIG - REAL PLAYBACK ONLY
                    // ---------------------------------------------
                    DateTime begin = DateTime.Now;
                    // The timeline is anchored at the wall clock when playback starts. Example:
                    // starting at 14:00:00 with a 90 s file gives an end of 14:01:30.
                    DateTime end;

                    // Try to get actual file duration if possible
                    try
                    {
                        _logger?.LogInfo($"[PlayLocalFile] Getting duration for: {Path.GetFileName(filePath)}");
                        // GetLocalFileDurationSeconds returns 0 on any failure, and a zero result
                        // selects the one-hour fallback.
                        int seconds = GetLocalFileDurationSeconds(filePath);
                        if(seconds > 0)
                        {
                            end = begin.AddSeconds(seconds);
                            _logger?.LogInfo($"[PlayLocalFile] ✅ Duration: {seconds}s ({TimeSpan.FromSeconds(seconds):hh\\:mm\\:ss})");
                        }
                        else
                        {
                            // TagLib couldn't determine length - use conservative default
                            end = begin.AddHours(1); // 1 hour fallback
                            _logger?.LogWarning($"[PlayLocalFile] ⚠️ TagLib returned 0, using 1hr fallback");
                        }
                    }
                    catch(Exception ex)
                    {
                        _logger?.LogError($"[PlayLocalFile] Duration detection failed: {ex.Message}", ex);
                        // Use file-size heuristic as last resort
                        try
                        {
                            var fileInfo = new FileInfo(filePath);
                            // Integer division twice gives mebibytes, then tenths of those.
                            // Example: 250 MiB gives 25 minutes; 40 MiB gives 4, which is then
                            // raised to 30.
                            int estimatedMinutes = (int)(fileInfo.Length / 1048576 / 10); // Rough: 10MB per min for video
                            if(estimatedMinutes < 5) estimatedMinutes = 30; // minimum 30min
                            end = begin.AddMinutes(estimatedMinutes);
                            _logger?.LogInfo($"[PlayLocalFile] Using size-based estimate: {estimatedMinutes} min");
                        }
                        catch
                        {
                            end = begin.AddHours(1);
                        }
                    }

                    // Save back to normal loops
                    _lastPlayback[slotIndex] = new PlaybackResponse
                    {
                        PlaybackHandle = handle,
                        DeviceId = "LOCAL_FILE",
                        Channel = 0,
                        StreamType = 0,
                        BeginTime = begin.ToString("yyyy-MM-dd HH:mm:ss"),
                        EndTime = end.ToString("yyyy-MM-dd HH:mm:ss"),
                        FileName = Path.GetFileName(filePath)
                    };

                    // The UI window matches the stored response range, and the clock starts at its
                    // begin. SeekLocalFile and the slider labels read these as their bounds.
                    _uiWindowBegin[slotIndex] = begin;
                    _uiWindowEnd[slotIndex] = end;
                    _currentClock[slotIndex] = begin;
                    _isPaused[slotIndex] = false;
                    _lastTickUtc[slotIndex] = DateTime.UtcNow;
                    // The slot becomes both the active screen and the active slot, so the controls
                    // now act on it.
                    _activeScreenIndex = slotIndex;
                    _activeSlotIndex = slotIndex;
                    SetActiveVideo(slotIndex);
                    // Checked for null because the array may not be set up.
                    if (_slotHasVideo != null)
                        _slotHasVideo[slotIndex] = true;

                    // ====================================================
                    // FORCE CLOSE BUTTON VISIBILITY
                    // ====================================================
                    if (_closeBtns != null && slotIndex >= 0 && slotIndex < _closeBtns.Length)
                    {
                        // Visible and BringToFront are Windows Forms control members; they put the
                        // slot's close button above the video surface.
                        var closeBtn = _closeBtns[slotIndex];
                        if (closeBtn != null)
                        {
                            closeBtn.Visible = true;
                            closeBtn.BringToFront();
                        }
                    }

                    // Refresh panel overlay
                    if(_panels != null && slotIndex >= 0 && slotIndex < _panels.Length)
                    {
                        var panel = _panels[slotIndex];
                        if (panel != null)
                        {
                            // Invalidate asks the panel to repaint its overlay.
                            panel.Invalidate();
                        }
                    }

                    // Index 3 is used only if the screen has no speed yet, so an earlier choice
                    // survives reopening.
                    if(!_speedIndexPerScreen.ContainsKey(slotIndex))
                        _speedIndexPerScreen[slotIndex] = 3;

                    ApplySpeedToScreen(slotIndex);

                    // A new audio slot replaces any earlier one and starts muted at volume 85
                    // before being applied to the handle.
                    _audio[slotIndex] = new SlotAudio
                    {
                        Handle = (int)handle,
                        Volume = 85,
                        Muted = true
                    };
                    ApplyVolumeToSlot(slotIndex);

                    // UI FOR FILE MODE
                    PlayPauseBtn.Content = "⏸";
                    // The slider starts at 0, which matches the clock set to the window begin.
                    SeekSlider.Value = 0;
                    UpdateSliderTimeLabels();
                    MarkPlaying(slotIndex, true);
                    SetTileStatus(slotIndex, "LOCAL FILE", TileVideoSource.LocalFile);

                    _logger?.LogInfo($"[PlayLocalFile] ✅ Success: {Path.GetFileName(filePath)} on slot {slotIndex}");
                }
                catch(Exception ex)
                {
                    _logger?.LogError($"[PlayLocalFile] Failed: {ex.Message}", ex);
                    MessageBox.Show("Local playback failed:\n" + ex.Message);
                }
            }
            catch(Exception ex)
            {
                _logger.LogError($"[PlayLocalFile();] ERROR", ex);
            }
        }

        /// <summary>
        /// Get actual local file duration using TagLib with enhanced validation
        /// </summary>
        private int GetLocalFileDurationSeconds(string filePath)
        {
            // Reads the file's duration with TagLib and rounds it to whole seconds. Results under
            // 1 s return 0, and results over 86,400 s (24 hours) return 86,400. Every failure,
            // including a missing file or an unsupported or corrupt format, returns 0, so callers
            // must treat 0 as unknown.
            try
            {
                if(string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                {
                    _logger?.LogWarning($"[GetDuration] File not found: {filePath}");
                    return 0;
                }

                try
                {
                    _logger?.LogInfo($"[GetDuration] Analyzing: {Path.GetFileName(filePath)}");

                    // The using block disposes the TagLib file, and so releases its hold on the
                    // file, on every path out.
                    using(var tagFile = TagLib.File.Create(filePath))
                    {
                        if(tagFile?.Properties == null)
                        {
                            _logger?.LogWarning("[GetDuration] No properties found in file");
                            return 0;
                        }

                        var duration = tagFile.Properties.Duration;
                        // Example: 59.6 s rounds to 60; 0.4 s rounds to 0 and is rejected below.
                        int seconds = (int)Math.Round(duration.TotalSeconds);

                        _logger?.LogInfo($"[GetDuration] Raw duration: {seconds}s ({duration:hh\\:mm\\:ss})");

                        // Validate duration
                        if(seconds < 1)
                        {
                            _logger?.LogWarning("[GetDuration] Duration too short, returning 0");
                            return 0;
                        }

                        // A longer reading is capped at 86,400 and returned as a valid duration.
                        if(seconds > 86400) // 24 hours
                        {
                            _logger?.LogWarning($"[GetDuration] Duration suspiciously long ({seconds}s), capping at 24h");
                            return 86400;
                        }

                        return seconds;
                    }
                }
                catch(TagLib.UnsupportedFormatException ex)
                {
                    // TagLib throws this for containers it cannot parse; the caller then falls
                    // back to a default length.
                    _logger?.LogError($"[GetDuration] Unsupported format: {ex.Message}");
                    return 0;
                }
                catch(TagLib.CorruptFileException ex)
                {
                    _logger?.LogError($"[GetDuration] Corrupt file: {ex.Message}");
                    return 0;
                }
                catch(Exception ex)
                {
                    _logger?.LogError($"[GetDuration] Failed: {ex.Message}", ex);
                    return 0;
                }
            }
            catch(Exception ex)
            {
                _logger.LogError($"[GetLocalFileDurationSeconds();] ERROR", ex);
                return 0;
            }
        }

        /// <summary>
        /// Resets a tile to idle. It leaves fullscreen when the tile is the active fullscreen one
        /// and keepFullscreen is false, then stops the service playback and removes the tile's
        /// entries from the shared dictionaries. It also stops any LibVLC player on the tile, hides
        /// its video view and resets the status and play button. Errors inside the steps are
        /// ignored where caught, and anything else is logged.
        /// </summary>
        private void StopRecordFile(int index, bool keepFullscreen = false)
        {
            try
            {
                // If stopping the active tile, drop back to multiview unless explicitly kept
                if(!keepFullscreen && Overlay.Visibility == Visibility.Visible && _activeScreenIndex == index)
                {
                    // Fullscreen is left only when the overlay is showing this same tile.
                    try { ExitFullscreen(); } catch { /* ignore */ }
                }

                // Stop the SDK playback on this tile
                if(_playHandles.TryGetValue(index, out var handle) && handle > 0)
                {
                    try { _svc.StopPlayback(handle); } catch { }
                }
                // The handle entry is removed even when stopping fails or no handle was stored.
                _playHandles.Remove(index);

                // Clear cached metadata
                _lastPlayback.Remove(index);
                // The paused flag is set to true rather than removed, while clock and window
                // entries are deleted.
                _isPaused[index] = true;
                _currentClock.Remove(index);
                _uiWindowBegin.Remove(index);
                _uiWindowEnd.Remove(index);

                // Clear playback tracking
                _playbackType.Remove(index);
                _localFilePaths.Remove(index);

                // --- LibVLC per-tile cleanup (non-SDK playback, e.g. demo/local/RTSP) ---

                if (_mediaPlayers != null &&
                    index >= 0 && index < _mediaPlayers.Length &&
                    _mediaPlayers[index] != null)
                {
                    try
                    {
                        _mediaPlayers[index].Stop();
                    }
                    catch
                    {
                        // ignore stop errors
                    }

                    // Only the media is disposed; the player object stays in the array for later
                    // use on this tile.
                    _mediaPlayers[index].Media?.Dispose();
                }

                // Hide video window for this tile
                if (_videoViews != null &&
                    index >= 0 && index < _videoViews.Length &&
                    _videoViews[index] != null)
                {
                    // Hiding the view stops the last frame from staying on screen.
                    _videoViews[index].Visible = false;
                }

                // LIVE tag / status
                MarkPlaying(index, false);

                // If the active tile was stopped, reset its controls
                if(_activeScreenIndex == index)
                {
                    PlayPauseBtn.Content = "▶";
                    // The button visibility follows the now-stopped active screen.
                    UpdateButtonVisibilityForActiveScreen(index);
                }
            }
            catch(Exception ex)
            {
                _logger.LogError($"[StopRecordFile();] ERROR", ex);
            }
        }

        /// <summary>
        /// Always passes false, so stopping the fullscreen tile also leaves fullscreen.
        /// </summary>
        private void StopScreen(int index) { StopRecordFile(index, false); }

        /// <summary>
        /// Shows hours only when the span reaches an hour. Example: 59:59 stays "59:59", and 1 h
        /// gives "01:00:00". The "hh" specifier prints only the hours component, so whole days are
        /// not shown.
        /// </summary>
        private static string FormatTime(TimeSpan ts)
            => ts.TotalHours >= 1 ? ts.ToString(@"hh\:mm\:ss") : ts.ToString(@"mm\:ss");

        /// <summary>
        /// Sets the labels to the elapsed offset and the total window length, not to clock times.
        /// Example: a 1 h window with the slider at 25 of 0..100 shows "15:00" and "01:00:00". A
        /// missing or empty window shows "00:00" for both.
        /// </summary>
        private void UpdateSliderTimeLabels()
        {
            // Returns early while the named controls are not yet created.
            if(StartTimeText == null || EndTimeText == null || SeekSlider == null) return;
            if(!_uiWindowBegin.TryGetValue(_activeScreenIndex, out var b) ||
               !_uiWindowEnd.TryGetValue(_activeScreenIndex, out var e) || e <= b)
            { StartTimeText.Text = "00:00"; EndTimeText.Text = "00:00"; return; }

            var total = e - b;

            // normalized position [0..1] regardless of visual range
            double pos;
            // A zero-width slider range would divide by zero, so the position is 0.
            if(SeekSlider.Maximum > SeekSlider.Minimum)
                pos = (SeekSlider.Value - SeekSlider.Minimum) / (SeekSlider.Maximum - SeekSlider.Minimum);
            else
                pos = 0;

            pos = Math.Max(0, Math.Min(1, pos));
            // The fraction of the window is converted in ticks, which keeps sub-second precision.
            var curOffset = TimeSpan.FromTicks((long)(total.Ticks * pos));

            StartTimeText.Text = FormatTime(curOffset);
            EndTimeText.Text = FormatTime(total);
        }

        /// <summary>
        /// Places the thumb for a given time on a screen without starting a seek, then refreshes
        /// the labels. Screens without a valid UI window are skipped.
        /// </summary>
        private void UpdateSliderUI(int screenIndex, DateTime newTime)
        {
            // Returns early if the slider does not exist yet.
            if(SeekSlider == null) return;

            // fixed UI window (bounds)
            if(!_uiWindowBegin.TryGetValue(screenIndex, out var b) ||
               !_uiWindowEnd.TryGetValue(screenIndex, out var e) || e <= b)
                return;

            // set thumb inside visual range 0..100 (maps to min/max)
            var pct = (newTime - b).TotalSeconds / (e - b).TotalSeconds * 100.0;
            // Times outside the window pin the thumb to 0 or 100.
            pct = Math.Max(0, Math.Min(100, pct));

            _programmaticSet = true;           // don't trigger UI→SDK seek right now
            try { SeekSlider.Value = pct; }    // thumb moves inside
            finally { _programmaticSet = false; }

            UpdateSliderTimeLabels();          // labels show REAL time inside window
        }


        /// <summary>
        /// Seeks a local file by turning the target into a fraction of the UI window. Example:
        /// window 14:00:00 to 14:10:00 and target 14:02:30 give 150 / 600 = 0.25, which is passed
        /// to SeekLocalFilePosition. A missing window throws, and that error is caught here, logged
        /// and shown.
        /// </summary>
        private void SeekLocalFile(long handle, int screen, DateTime target)
        {
            try
            {
                if(!_uiWindowBegin.TryGetValue(screen, out var b) ||
                   !_uiWindowEnd.TryGetValue(screen, out var e) || e <= b)
                {
                    // Thrown on purpose so the same catch reports it as a seek failure.
                    throw new InvalidOperationException("Local file seek window is not initialized.");
                }

                // Clamp target inside the timeline window
                if(target < b) target = b;
                // Clamping keeps the fraction in 0.0..1.0.
                if(target > e) target = e;

                // Total duration according to current UI window
                var totalSeconds = (e - b).TotalSeconds;
                // Percentage [0..1]
                double position = totalSeconds <= 0
                    ? 0
                    : (target - b).TotalSeconds / totalSeconds;

                // Seek using percentage, not seconds
                _svc.SeekLocalFilePosition(
                    handle,                  // libvlc_media_player_t*
                    position                 // [0.0 .. 1.0], matches old seekSlider.Value/1000
                );

                // Update our logical clock + slider so UI shows the new spot
                _currentClock[screen] = target;
                // Updates the clock before the slider, so the timer's next tick continues from the
                // target.
                UpdateSliderUI(screen, target);

                // Avoid timer from instantly overwriting the UI position
                _suppressUiUntil = DateTime.UtcNow.AddMilliseconds(300);
                // Marks a fresh tick time, as is done after a restart.
                _lastTickUtc[screen] = DateTime.UtcNow;
            }
            catch(Exception ex)
            {
                // This method never rethrows; callers see no exception after a failed seek.
                _logger.LogError($"[SeekLocalFile] Local file seek failed on screen {screen}", ex);

                System.Windows.MessageBox.Show(
                    "Local file seek failed: " + ex.Message,
                    "Seek error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }


        // -------------------------
        // Mark Clip (dynamic start/end) and Download
        // -------------------------
        private void ClipBtn_Click(object sender, RoutedEventArgs e)
        {
            // Marks a clip in two clicks. The first click records the active screen's UI clock as
            // the start. The second click uses the clock as the end, checks that the end falls
            // after the start, builds a file name and path, and starts an asynchronous download.
            // Missing playback resets the marking; a missing clock leaves it as it is.
            try
            {
                // Require active playback
                if (!_lastPlayback.TryGetValue(_activeScreenIndex, out var resp))
                {
                    // Any half-finished mark is cleared, so the next click starts a new clip.
                    MessageBox.Show("No playback active on this screen.");
                    _clipMarkActive = false;
                    _clipStartTime = null;
                    ClipBtn.Content = "✂";
                    ClipBtn.ToolTip = "Start clip at current time";
                    return;
                }

                // Determine current time from the UI clock
                DateTime now;
                // The marking state is left unchanged here, so a mark already in progress
                // survives.
                if (!_currentClock.TryGetValue(_activeScreenIndex, out now))
                {
                    MessageBox.Show("Current playback time is unknown.");
                    return;
                }

                if (!_clipMarkActive)
                {
                    // === FIRST CLICK: start the clip at 'now' ===
                    _clipMarkActive = true;
                    _clipStartTime = now;

                    // Visual feedback: change button background to indicate recording
                    ClipBtn.Background = new SolidColorBrush(Color.FromRgb(0, 122, 255)); // blue
                    ClipBtn.Content = "✂";
                    ClipBtn.ToolTip = $"Clip start: {now:HH:mm:ss}";

                    return;
                }
                else
                {
                    // === SECOND CLICK: finish the clip at 'now' ===
                    _clipMarkActive = false;
                    // Reset visual state
                    ClipBtn.ClearValue(Control.BackgroundProperty);
                    ClipBtn.Content = "✂";
                    ClipBtn.ToolTip = "Start new clip at current time";
                    _clipMarkActive = false;

                    // If no start was stored, start equals now and the check below rejects the
                    // clip.
                    var s = _clipStartTime ?? now;
                    var e2 = now;

                    // Example: a start marked at 10:05, followed by a seek back to 10:02 before
                    // the second click, is rejected.
                    if (e2 <= s)
                    {
                        MessageBox.Show("Clip end time must be after start time.");

                        // reset visual
                        ClipBtn.Content = "✂";
                        ClipBtn.ToolTip = "Start clip at current time";
                        _clipStartTime = null;
                        return;
                    }

                    // Build request for SDK and schedule download
                    var devId = resp.DeviceId;

                    // The download path is built under this folder.
                    var outDir = GetDownloadsFolder(); // existing helper
                    // If creating the folder fails, the download is still queued.
                    try { Directory.CreateDirectory(outDir); } catch { /* ignore */ }

                    // Example SDK filename: <IP>_back_CLIP_20251115_174933_20251115_174955.mp4
                    string unsafeFileName = $"{devId}_CLIP_{s:yyyyMMdd_HHmmss}_{e2:yyyyMMdd_HHmmss}.mp4";
                    // Characters that Windows forbids in file names are replaced with underscores.
                    // Example: a device id "a:b" gives "a_b_CLIP_...".
                    var safeFileName = System.Text.RegularExpressions.Regex.Replace(
                        unsafeFileName, "[<>:\"/\\\\|?*]", "_");
                    // The full target path is passed as OutputPath, alongside the bare file name.
                    var finalPath = System.IO.Path.Combine(outDir, safeFileName);

                    // Fill request required by the SDK (all fields set, we override FileName/OutputPath)
                    var req = new DownloadRequest
                    {
                        Channel = resp.Channel,
                        StreamType = resp.StreamType,
                        BeginTime = s.ToString("yyyy-MM-dd HH:mm:ss"),
                        EndTime = e2.ToString("yyyy-MM-dd HH:mm:ss"),

                        // Filename only: SDK decides final extension
                        FileName = safeFileName,

                        // Full path: our service renames/moves SDK output to this exact file
                        OutputPath = finalPath
                    };


                    // ---- UI: show loading/progress, fire-and-forget SDK download ----
                    DownloadProgressBar.Visibility = Visibility.Visible;
                    // The bar is shown as indeterminate because no progress value is set here.
                    DownloadProgressBar.IsIndeterminate = true;

                    // Fire-and-forget using the safe async method
                    _ = StartDownloadAndTrackAsync(devId, req);

                    // Finally update UI
                    ClipBtn.Content = "✂";
                    ClipBtn.ToolTip = "Start clip at current time";
                    _clipStartTime = null;
                }
            }
            catch(Exception ex)
            {
                _logger.LogError($"[ClipBtn_Click();] ERROR", ex);
            }
        }

        // --- Speed index helpers (per screen) ---

        private int GetSpeedIndexForScreen(int screen)
        {
            // On first read, index 3 is stored so that later reads and ApplySpeedToScreen agree.
            if(!_speedIndexPerScreen.TryGetValue(screen, out var idx))
            {
                idx = 3;
                _speedIndexPerScreen[screen] = idx;
            }
            return idx;
        }

        /// <summary>
        /// Clamps the index into _speedLevels. Example: -1 becomes 0, and any index at or past the
        /// length becomes the last index.
        /// </summary>
        private void SetSpeedIndexForScreen(int screen, int idx)
        {
            if(idx < 0) idx = 0;
            if(idx >= _speedLevels.Length) idx = _speedLevels.Length - 1;
            _speedIndexPerScreen[screen] = idx;
        }



    }
}
