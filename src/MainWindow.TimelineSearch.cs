/*
 * Handles the timeline search button and the timeline's seek requests for up to four playback rows
 * in the main window. A search does one of three things: in time mode it fills the four-row
 * timeline with recording segments found per device and channel; in face mode it only shows a
 * message; in normal mode it opens a results dialog and starts the chosen playbacks in screen
 * slots. Seeking on the timeline later reads back the row metadata and the hidden search range
 * stored by a time-mode search, so a search must come first. Each started playback resets the same
 * per-slot dictionaries for handle, playback type, clock, pause state and muted audio.
 */
using LibVLCSharp.Shared;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Controls.Ribbon;
using System.Windows.Threading;
using RenraTo.Controls;
using RenraTo.Models;
using RenraTo.Services;

namespace RenraTo
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Reads the date pickers and the time boxes, then picks a route from the mode key. Any
        /// exception inside is logged rather than shown, so a failure part-way can leave some rows
        /// or screens already updated.
        /// </summary>
        private void searchtimeliine_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Both pickers are required here, even though time mode later uses only the start
                // date.
                if (!StartDatePicker.SelectedDate.HasValue || !EndDatePicker.SelectedDate.HasValue)
                {
                    System.Windows.MessageBox.Show("Please select both start and end date.",
                                    "Warning",
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Warning);
                    return;
                }

                // TimeSpan.TryParse accepts more than HH:mm, for example "10:30:15", or a bare "7"
                // read as seven days, so the message describes the expected input rather than
                // everything accepted.
                if (!TimeSpan.TryParse(StartTimeBox.Text, out var startTime))
                {
                    System.Windows.MessageBox.Show("Invalid start time format (use HH:mm).");
                    return;
                }

                if (!TimeSpan.TryParse(EndTimeBox.Text, out var endTime))
                {
                    System.Windows.MessageBox.Show("Invalid end time format (use HH:mm).");
                    return;
                }

                var selectedMode = typeofrecording.SelectedValue;
                var modeKey = GetModeKey();
                var reqTypeForSdk = typeofrecording.SelectedValue as string;
                var selectedChannelsRefs = GetSelectedChannelsWithIp();
                var selectedDeviceIps = GetSelectedDeviceIps();

                // The mode key is matched by word (case-insensitively) or by its emoji, so either
                // the label text or its icon selects the branch.
                if (modeKey.Contains("time", StringComparison.OrdinalIgnoreCase) ||
                    modeKey.Contains("⏱"))
                {
                    // ⏱ Time mode ONLY: show the sync controls
                    syncPlay.Visibility = Visibility.Visible;

                    // The visible timeline always spans the whole start day, 00:00:00 to 23:59:59,
                    // while the query itself uses only the range from the time boxes.
                    var baseDay = StartDatePicker.SelectedDate.Value.Date;
                    var rangeBegin = baseDay;
                    var rangeEnd = baseDay.AddDays(1).AddSeconds(-1); // end inclusive
                    Timeline4.SetWindow(rangeBegin, rangeEnd);

                    // remember the real search window (e.g. 10:30–10:45)
                    var hiddenBegin = baseDay + startTime;
                    var hiddenEnd = baseDay + endTime;

                    // Both ends share the start date, so 18:00 to 09:00 is swapped to 09:00–18:00
                    // instead of crossing midnight.
                    if (hiddenEnd < hiddenBegin)
                        (hiddenBegin, hiddenEnd) = (hiddenEnd, hiddenBegin);

                    // Stored on the timeline so the seek handlers can later play from a clicked
                    // time up to this range's end.
                    Timeline4.SetHiddenSearchRange(hiddenBegin, hiddenEnd);

                    var uniqueByIpCh = selectedChannelsRefs
                        .Select(p => ( Ip: p.DeviceIp, Ch: p.Channel))
                        .Distinct()
                        .OrderBy(x => x.Ip)
                        .ThenBy(x => x.Ch == 0 ? int.MinValue : x.Ch) // AllCh(0) first
                        .Take(4)
                        .ToList();

                    if (uniqueByIpCh.Count == 0)
                    {
                        System.Windows.MessageBox.Show(
                            "Please select at least one channel in the sidebar.",
                            "Warning",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        return;
                    }

                    // The row index doubles as the slot index into _playbackType, so timeline rows
                    // 0–3 line up with the slots the seek handlers use.
                    for (int rowIdx = 0; rowIdx < uniqueByIpCh.Count; rowIdx++)
                    {
                        _playbackType[rowIdx] = PlaybackType.RemoteByTime;
                        var deviceIp = uniqueByIpCh[rowIdx].Ip;
                        var ch = uniqueByIpCh[rowIdx].Ch;
                        // The row is labelled before login, so a device that fails login still
                        // shows its IP and channel, with an empty segment list.
                        Timeline4.SetRowInfo(rowIdx, deviceIp, ch, hiddenBegin, true); // AllCh → grey timeline

                        // Ensure SDK login for this device before searching
                        if (!EnsureSdkLoginForIp(deviceIp))
                        {
                            // An empty list replaces any segments left on this row by a previous
                            // search.
                            Timeline4.SetRecordingSegments(rowIdx, new List<TimelineBarFour.TimelineSeg>());
                            continue;
                        }

                        // The sidebar channel is 1-based: channel 3 is sent as 2, channel 1 as 0,
                        // and the all-channel value 0 also stays 0. The time strings come from the
                        // hidden range, not the full visible day.
                        var req = new SearchRecordingsRequest
                        {
                            Channel = new List<int> { ch > 0 ? ch - 1 : 0 }, // 0-based for the SDK; 0 (AllCh) stays 0
                            BeginTime = hiddenBegin.ToString("yyyy-MM-dd HH:mm:ss"),
                            EndTime = hiddenEnd.ToString("yyyy-MM-dd HH:mm:ss"),
                            ReqType = reqTypeForSdk?.ToString()
                        };

                        // Each row's search is a direct synchronous call inside the click handler,
                        // so the rows are searched one after another.
                        var result = _svc.SearchRecordings(deviceIp, req);

                        if (result != null)
                        {
                            // Each result becomes a segment from its begin and end strings plus an
                            // event tag. Convert.ToDateTime throws on unparsable text, which the
                            // outer catch logs, leaving the later rows unfilled.
                            var segs = result.Select(s => new TimelineBarFour.TimelineSeg(
                                                Convert.ToDateTime(s.BeginTime),
                                                Convert.ToDateTime(s.EndTime),
                                                ExtractEventTag(s)
                                          )).ToList();

                            Timeline4.SetRecordingSegments(rowIdx, segs);
                        }
                        else
                        {
                            // Clear any old data so UI doesn’t show stale results
                            Timeline4.SetRecordingSegments(rowIdx, new List<TimelineBarFour.TimelineSeg>());
                        }

                    }
                }

                // -----------------------------
                // 🙂 Face mode
                // -----------------------------
                else if (modeKey.Contains("face", StringComparison.OrdinalIgnoreCase) ||
                    modeKey.Contains("🙂"))
                {
                    // Face mode only shows a message; no search runs.
                    System.Windows.MessageBox.Show("you Selected face");
                    return;
                }

                // -----------------------------
                // 🎛 Normal mode (device + channel)
                // -----------------------------
                else
                {
                    // Unlike time mode, this range runs from start date plus start time to end
                    // date plus end time, so it can cover several days; equal ends are accepted.
                    var begin = StartDatePicker.SelectedDate.Value.Date + startTime;
                    var end = EndDatePicker.SelectedDate.Value.Date + endTime;
                    if (end < begin)
                    {
                        System.Windows.MessageBox.Show("End time must be greater than start time.");
                        return;
                    }

                    // Channels and devices come from separate helpers, so the request carries them
                    // as two independent lists rather than device-channel pairs.
                    var selectedChannels = GetSelectedChannels();

                    if (!selectedChannels.Any())
                    {
                        System.Windows.MessageBox.Show("Please select at least one channel.",
                                        "Warning",
                                        MessageBoxButton.OK,
                                        MessageBoxImage.Warning);
                        return;
                    }

                    if (selectedDeviceIps.Count == 0)
                    {
                        System.Windows.MessageBox.Show("Please select at least one channel/device.");
                        return;
                    }

                    var req = new SearchRecordingsRequest
                    {
                        deviceIds = selectedDeviceIps,
                        Channel = selectedChannels,
                        BeginTime = begin.ToString("yyyy-MM-dd HH:mm:ss"),
                        EndTime = end.ToString("yyyy-MM-dd HH:mm:ss"),
                        ReqType = reqTypeForSdk?.ToString()
                    };

                    // Show results; await user selection
                    var dlg = new SearchResultsDialog(_svc, req, _logger, _upgrade);
                    // Anything but an explicit true result, including closing the dialog, ends the
                    // handler with nothing started.
                    if (dlg.ShowDialog() != true) return;

                    // Multi-select → play all in sequence
                    if (dlg.SelectedPlaybackRequests != null && dlg.SelectedPlaybackRequests.Count > 0)
                    {
                        // Close fullscreen overlay if open
                        if (Overlay.Visibility == Visibility.Visible)
                        {
                            // Errors while leaving fullscreen are swallowed so they do not stop
                            // the selected playbacks from starting.
                            try
                            {
                                ExitFullscreen();
                                FullscreenBtn.Content = "☐";
                            }
                            catch { /* ignore */ }
                        }

                        // start from a known seat
                        var seenDeviceChannel = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        // seat counts slots actually filled and is separate from i, so skipped
                        // duplicates leave no gaps between seats.
                        int seat = 0;

                        // Seat count (4 normally, but adapt to layout)
                        int seats = _panels?.Length ?? 4;

                        // The loop stops when either the selected requests or the seats run out.
                        // SelectedDeviceIds is read at the same index, so the two dialog lists are
                        // treated as parallel. Example: four seats and picks A|1, A|1, B|2 fill
                        // seats 0 and 1 and skip the second A|1.
                        for (int i = 0; i < dlg.SelectedPlaybackRequests.Count && seat < seats; i++)
                        {
                            var devId = dlg.SelectedDeviceIds[i];
                            var pbReq = dlg.SelectedPlaybackRequests[i];

                            //  De-dupe: do not play same device+channel twice
                            string key = $"{devId}|{pbReq.Channel}";
                            // The key is compared case-insensitively; HashSet.Add returns false
                            // for a repeat, which skips it without using a seat.
                            if (!seenDeviceChannel.Add(key))
                                continue;

                            int sIdx = seat;
                            seat++;
                            // The stream already in the seat is stopped before its window handle
                            // is reused for the new playback.
                            StopScreen(sIdx);
                            var hwnd = GetScreenHwnd(sIdx);

                            var pb = _svc.StartPlayback(devId, pbReq, hwnd);

                            // The type is chosen from FileName before FileName is blanked below,
                            // so a file-based pick is still recorded as by-file.
                            if (!string.IsNullOrWhiteSpace(pbReq.FileName))
                            {
                                _playbackType[sIdx] = PlaybackType.RemoteByFile;
                            }
                            else
                            {
                                _playbackType[sIdx] = PlaybackType.RemoteByTime;
                            }

                            // Handle and response are stored by seat index; the speed, volume and
                            // audio helpers called below receive only that index.
                            _playHandles[sIdx] = pb.PlaybackHandle;
                            _lastPlayback[sIdx] = pb;

                            MarkPlaying(sIdx, true);
                            UpdateButtonVisibilityForActiveScreen(_activeScreenIndex);

                            // init + apply volume state
                            _audio[sIdx] = new SlotAudio
                            {
                                Handle = (int)pb.PlaybackHandle,
                                Volume = 85,
                                Muted = true
                            };

                            ApplyVolumeToSlot(sIdx);
                            if (_activeScreenIndex == sIdx)
                                SyncAudioUi(sIdx);

                            // FileName is cleared only when both times are present, and only after
                            // StartPlayback and the type choice have already read it.
                            if (!string.IsNullOrWhiteSpace(pbReq.BeginTime) &&
                                !string.IsNullOrWhiteSpace(pbReq.EndTime))
                            {
                                pbReq.FileName = "";

                            }

                            ApplySpeedToScreen(sIdx);


                            // windows + clock init
                            if (DateTime.TryParse(pbReq.BeginTime, out var b))
                                _uiWindowBegin[sIdx] = b;
                            // The UI window begin and end come from the requested times, while the
                            // clock starts at the begin time reported by the playback response; a
                            // string that fails to parse leaves that slot's previous value.
                            if (DateTime.TryParse(pbReq.EndTime, out var e2))
                                _uiWindowEnd[sIdx] = e2;
                            if (DateTime.TryParse(pb.BeginTime, out var actualBegin))
                                _currentClock[sIdx] = actualBegin;


                            // The tick reference is reset to now and the slot marked unpaused, so
                            // its clock runs from this moment.
                            _lastTickUtc[sIdx] = DateTime.UtcNow;
                            _isPaused[sIdx] = false;

                            // Transport controls follow only the active screen; seats filled in
                            // the background leave them alone.
                            if (_activeScreenIndex == sIdx)
                            {
                                PlayPauseBtn.Content = "⏸";
                                SeekSlider.Value = 0;
                                SyncAudioUi(sIdx);
                            }
                        }
                        // Returning here keeps the single-selection path below from also running
                        // after a multi-select.
                        return;
                    }

                    // Single select → play in the active panel
                    if (dlg.SelectedPlaybackRequest != null)
                    {
                        var devId = dlg.SelectedDeviceId;
                        var pbReq = dlg.SelectedPlaybackRequest;
                        // A single pick always replaces whatever plays in the active screen.
                        int sIdx = _activeScreenIndex;
                        var hwnd = GetScreenHwnd(sIdx); // HWND of a panel

                        // Unlike the multi-select path, StopScreen is called here with a second
                        // argument of true.
                        StopScreen(sIdx,true);

                        var pb = _svc.StartPlayback(devId, pbReq, hwnd);
                        // Same rule as the multi-select path: a non-blank FileName means by-file,
                        // anything else by-time.
                        if (!string.IsNullOrWhiteSpace(pbReq.FileName))
                        {
                            _playbackType[sIdx] = PlaybackType.RemoteByFile;
                        }
                        else
                        {
                            _playbackType[sIdx] = PlaybackType.RemoteByTime;
                        }

                        _playHandles[sIdx] = pb.PlaybackHandle;
                        _lastPlayback[sIdx] = pb;

                        MarkPlaying(sIdx, true);
                        UpdateButtonVisibilityForActiveScreen(_activeScreenIndex);

                        // init + apply volume state
                        _audio[sIdx] = new SlotAudio
                        {
                            Handle = (int)pb.PlaybackHandle,
                            Volume = 85,
                            Muted = true
                        };

                        ApplyVolumeToSlot(sIdx);
                        if (_activeScreenIndex == sIdx)
                            SyncAudioUi(sIdx);

                        if (!string.IsNullOrWhiteSpace(pbReq.BeginTime) &&
                            !string.IsNullOrWhiteSpace(pbReq.EndTime))
                        {
                            pbReq.FileName = "";

                        }

                        // As above, the UI window comes from the request and the clock from the
                        // response's begin time.
                        if (DateTime.TryParse(pbReq.BeginTime, out var b))
                            _uiWindowBegin[sIdx] = b;
                        if (DateTime.TryParse(pbReq.EndTime, out var e2))
                            _uiWindowEnd[sIdx] = e2;
                        if (DateTime.TryParse(pb.BeginTime, out var actualBegin))
                            _currentClock[sIdx] = actualBegin;

                        _lastTickUtc[sIdx] = DateTime.UtcNow;
                        _isPaused[sIdx] = false;

                        if (_activeScreenIndex == sIdx)
                        {
                            PlayPauseBtn.Content = "⏸";
                            SeekSlider.Value = 0;
                            SyncAudioUi(sIdx);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged with the handler's name; the user sees no message for an unexpected
                // failure.
                _logger.LogError("[searchtimeliine_Click();] ERROR", ex);
            }
        }

        /// <summary>
        /// Plays one timeline row from the clicked time t to the end of the hidden search range, in
        /// that row's render host rather than a screen panel; only rows 0–3 are handled.
        /// </summary>
        private void Timeline4_SeekRequested(int idx, DateTime t)
        {
            try
            {
                if (idx < 0 || idx > 3) return;

                // Row metadata is set by the time-mode search; a row it never filled has none.
                var meta = Timeline4.GetRowMeta(idx);
                if (!meta.HasValue)
                {
                    System.Windows.MessageBox.Show("No device mapped for this row.");
                    return;
                }

                var (deviceIp, ch) = meta.Value;

                // Make sure SDK is logged in for this device
                if (!EnsureSdkLoginForIp(deviceIp))
                    return;

                // Only the end of this range is used: it bounds the new playback, whose start is
                // the clicked time.
                var hiddenRange = Timeline4.GetHiddenSearchRange();

                if (!hiddenRange.HasValue)
                {
                    System.Windows.MessageBox.Show("Search range not available. Please search first.");
                    return;
                }
                var (begin, end) = hiddenRange.Value;
                // Lazily create & sync render hosts before first playback

                EnsureRenderHosts();

                // Render hosts are created on the first seek; a zero handle means no host exists
                // for this row.
                if (_renderHwnds[idx] == IntPtr.Zero)
                {
                    System.Windows.MessageBox.Show("No render host available for this row.");
                    return;
                }

                // Stop previous stream for this row
                if (_playHandles.TryGetValue(idx, out var old) && old > 0)
                {
                    // Stop errors are swallowed so a stale handle does not block starting the new
                    // stream.
                    try { _svc.StopPlayback(old); } catch { }
                }

                // An empty FileName makes this a time-based request; the channel uses the same
                // 1-based to 0-based mapping as the search.
                var req = new PlaybackRequest
                {
                    BeginTime = t.ToString("yyyy-MM-dd HH:mm:ss"),
                    EndTime = end.ToString("yyyy-MM-dd HH:mm:ss"),
                    Channel = ch > 0 ? ch - 1 : 0, // 0-based for the SDK; 0 (AllCh) stays 0
                    FileName = ""   // time-based route like sync seek
                };

                var resp = _svc.StartPlayback(deviceIp, req, _renderHwnds[idx]);
                _playHandles[idx] = resp.PlaybackHandle;
                _lastPlayback[idx] = resp;

                // Marked by-time regardless of what the slot held before.
                _playbackType[idx] = PlaybackType.RemoteByTime;
                ApplySpeedToScreen(idx);
                _isPaused[idx] = false;
                _lastTickUtc[idx] = DateTime.UtcNow;

                MarkPlaying(idx, true);

                // The clock is re-parsed from the request string, so t keeps its seconds but loses
                // any fraction of a second.
                if (DateTime.TryParse(req.BeginTime, out var begClock))
                    _currentClock[idx] = begClock;

                // Fresh audio state for the new handle: muted at volume 85.
                _audio[idx] = new SlotAudio
                {
                    Handle = (int)resp.PlaybackHandle,
                    Volume = 85,
                    Muted = true
                };

                ApplyVolumeToSlot(idx);

                if (_activeScreenIndex == idx)
                    SyncAudioUi(idx);

                if (_activeScreenIndex == idx)
                {
                    PlayPauseBtn.Content = "⏸";

                    // move global seek slider to match the dragged playhead
                    if (_uiWindowBegin.TryGetValue(idx, out var begin2) &&
                        _uiWindowEnd.TryGetValue(idx, out var end2) &&
                        end2 > begin2)
                    {
                        // The slider shows percent through the slot's UI window. Example: window
                        // 10:00–11:00 and t = 10:15 gives 900 / 3600 × 100 = 25; a t outside the
                        // window is clamped to 0 or 100.
                        var pos = (t - begin2).TotalSeconds / (end2 - begin2).TotalSeconds * 100.0;
                        // _programmaticSet marks this slider change as set by code; the finally
                        // block clears it even if setting the value throws.
                        _programmaticSet = true;
                        try
                        {
                            SeekSlider.Value = Math.Max(0, Math.Min(100, pos));
                        }
                        finally
                        {
                            _programmaticSet = false;
                        }
                    }

                    SyncAudioUi(idx);
                }

                // Only this row's playhead moves; the other rows keep their positions.
                Timeline4.SetPlayhead(idx, t);
            }
            catch (Exception ex)
            {
                _logger.LogError("[Timeline4_SeekRequested();] ERROR", ex);
            }
        }

        /// <summary>
        /// Runs InitRenderHosts at most once per window; later calls return at once.
        /// </summary>
        private void EnsureRenderHosts()
        {
            if (_renderHostsInitialized) return;

            var hosts = InitRenderHosts();
            // At most four handles are copied. If fewer hosts come back, the remaining entries
            // keep their prior value, which callers test against zero; the flag is still set, so
            // there is no retry.
            int count = Math.Min(4, hosts.Count);
            for (int i = 0; i < count; i++)
                _renderHwnds[i] = hosts[i];

            _renderHostsInitialized = true;
        }

        #region Helper Method
        /// <summary>
        /// Restarts every mapped row from the same time t to the hidden range end, so all rows play
        /// from one shared point.
        /// </summary>
        private void Timeline4_SyncSeekRequested(DateTime t)
        {
            try
            {
                var hiddenRange = Timeline4.GetHiddenSearchRange();

                if (!hiddenRange.HasValue)
                {
                    System.Windows.MessageBox.Show("Search range not available. Please search first.");
                    return;
                }
                var (begin, end) = hiddenRange.Value;
                EnsureRenderHosts();

                // All four rows are tried; rows with no metadata, failed login or no render host
                // are skipped.
                for (int i = 0; i < 4; i++)
                {
                    var meta = Timeline4.GetRowMeta(i);
                    if (!meta.HasValue) continue;

                    var (deviceIp, ch) = meta.Value;

                    // Make sure SDK is logged in for this device
                    if (!EnsureSdkLoginForIp(deviceIp))
                        continue;

                    if (_renderHwnds[i] == IntPtr.Zero)
                        continue;

                    // The per-row try logs one device's failure and lets the remaining rows still
                    // start.
                    try
                    {
                        // stop old
                        if (_playHandles.TryGetValue(i, out var oldHandle) && oldHandle > 0)
                            _svc.StopPlayback(oldHandle);

                        var req = new PlaybackRequest
                        {
                            BeginTime = t.ToString("yyyy-MM-dd HH:mm:ss"),
                            EndTime = end.ToString("yyyy-MM-dd HH:mm:ss"),
                            Channel = ch > 0 ? ch - 1 : 0, // 0-based for the SDK; 0 (AllCh) stays 0
                            FileName = ""
                        };

                        var resp = _svc.StartPlayback(deviceIp, req, _renderHwnds[i]);
                        _playHandles[i] = resp.PlaybackHandle;
                        _lastPlayback[i] = resp;

                        // The clock is set straight from t rather than re-parsed from the request
                        // string.
                        _currentClock[i] = t;
                        _isPaused[i] = false;
                        _lastTickUtc[i] = DateTime.UtcNow;

                        // audio state per slot
                        _audio[i] = new SlotAudio
                        {
                            Handle = (int)resp.PlaybackHandle,
                            Volume = 85,
                            Muted = true
                        };
                        ApplyVolumeToSlot(i);

                        if (_activeScreenIndex == i)
                            SyncAudioUi(i);

                        MarkPlaying(i, true);
                    }
                    catch (Exception exRow)
                    {
                        _logger.LogError($"Failed to start playback for row {i}", exRow);
                    }
                }
                // All playheads move to t, including rows skipped above, and the play/pause button
                // shows playing whichever screen is active.
                Timeline4.SetAllPlayheads(t);
                PlayPauseBtn.Content = "⏸";
            }
            catch (Exception ex)
            {
                _logger.LogError("[Timeline4_SyncSeekRequested();] ERROR", ex);
            }
        }
        /// <summary>
        /// Collect selected channels together with device IP.
        /// </summary>
        private List<SelectedChannelRef> GetSelectedChannelsWithIp()
        {
            var result = new List<SelectedChannelRef>();

            // Without the sidebar list there is nothing to scan, so an empty list is returned.
            if (DeviceList == null)
                return result;

            // DeviceList = vertical StackPanel in Sidebar, each child is a device Border
            foreach (var deviceBorder in DeviceList.Children.OfType<Border>())
            {
                // Expected layout: Border → StackPanel → a header Grid holding the all-channels
                // CheckBox, plus a StackPanel named ChannelsContainer of per-channel Grid rows; a
                // Border without a StackPanel child is skipped.
                if (deviceBorder.Child is not StackPanel sp) continue;

                // First child often holds header + "Select all channels" checkbox
                var firstChild = sp.Children.OfType<Grid>().FirstOrDefault();
                var headerChkChannel = firstChild?.Children
                    .OfType<CheckBox>().FirstOrDefault();

                // Find the "each channel" StackPanel
                var channelsContainer = sp.Children
                    .OfType<StackPanel>()
                    .FirstOrDefault(child => child.Name == "ChannelsContainer");

                // A device with no channel rows contributes only its header entry, and only when
                // the header box is checked.
                if (channelsContainer == null || channelsContainer.Children.Count == 0)
                {
                    if (headerChkChannel != null && headerChkChannel.IsChecked == true)
                    {
                        if (headerChkChannel.Tag is SelectedChannelRef scAll2)
                        {
                            // New objects are built from the Tag's IP and channel, so the returned
                            // list holds no references to the checkbox Tags.
                            result.Add(new SelectedChannelRef
                            {
                                DeviceIp = scAll2.DeviceIp,
                                Channel = scAll2.Channel
                            });
                        }
                    }
                    continue;
                }

                // Normal channels
                foreach (var row in channelsContainer.Children.OfType<Grid>())
                {
                    var chk = row.Children.OfType<CheckBox>().FirstOrDefault();
                    if (chk == null) continue;
                    // IsChecked is bool?, so an indeterminate box (null) counts as unchecked.
                    if (chk.IsChecked != true) continue;

                    // Row Tags with channel 0 or less are skipped here.
                    if (chk.Tag is SelectedChannelRef sc && sc.Channel > 0)
                    {
                        result.Add(new SelectedChannelRef
                        {
                            DeviceIp = sc.DeviceIp,
                            Channel = sc.Channel
                        });
                    }
                }

                // "Select all channels"
                if (headerChkChannel != null && headerChkChannel.IsChecked == true)
                {
                    // The header entry is added only if no channel of this device was added above,
                    // matching IP case-insensitively. Example: header checked plus channels 2 and
                    // 5 checked yields just 2 and 5; header alone yields the header's entry.
                    if (headerChkChannel.Tag is SelectedChannelRef scAll &&
                        !result.Any(s => s.DeviceIp.Equals(scAll.DeviceIp, StringComparison.OrdinalIgnoreCase)))
                    {
                        result.Add(new SelectedChannelRef
                        {
                            DeviceIp = scAll.DeviceIp,
                            Channel = scAll.Channel
                        });
                    }
                }
            }

            // Entries come out in sidebar device order, and within a device in channel-row order.
            return result;
        }

        #endregion


    }

}
