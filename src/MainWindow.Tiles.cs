/*
 * Builds four video tiles, each a WinForms panel hosted in WPF with its own LibVLC player, close
 * button, status label and a VideoSlotState that handles the mouse. It also moves or swaps
 * playback between tiles. Per-tile playback state lives in dictionaries keyed by tile index
 * (handles, playback responses, source type, UI window, clock, audio). A move or swap restarts the
 * stream on the target panel's window handle through _svc.StartPlayback and then rewrites those
 * maps. MarkPlaying keeps each tile's border, close button and status label matching its state.
 * InitRenderHosts must run first, because it allocates the per-tile arrays that the other methods
 * index.
 */
using LibVLCSharp.Shared;
using RenraTo.Services;
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Drawing.Size;
using Point = System.Drawing.Point;
using System.Windows.Documents;
using System.Windows.Input;
using LibVLCSharp.WinForms;
using System.Collections.Generic;
using static RenraTo.MainWindow;
using System.Xml.Linq;
using System.Windows.Forms.Integration;
using RenraTo.Models;
using Newtonsoft.Json;
using RenraTo.Properties;
using System.Linq;

namespace RenraTo
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns the four panel HWNDs in tile order (Host1 to Host4), so index i in the list is
        /// tile i everywhere else. Every per-tile array is sized from _panels.Length, so the tile
        /// count comes only from the panel array built here.
        /// </summary>
        private List<nint> InitRenderHosts()
        {
            // Colours
            var darkBlue = System.Drawing.ColorTranslator.FromHtml("#121a28");

            // IMPORTANT: assign to the FIELD _panels (not a local with the same name)
            _panels = new System.Windows.Forms.Panel[4]
            {
        new System.Windows.Forms.Panel { Dock = DockStyle.Fill, BackColor = darkBlue },
        new System.Windows.Forms.Panel { Dock = DockStyle.Fill, BackColor = darkBlue },
        new System.Windows.Forms.Panel { Dock = DockStyle.Fill, BackColor = darkBlue },
        new System.Windows.Forms.Panel { Dock = DockStyle.Fill, BackColor = darkBlue }
            };

            // WPF identity for timeline / fullscreen
            Host1.Child = _panels[0];
            // Each WindowsFormsHost gets exactly one panel, so the WPF host and the WinForms panel
            // share the same index.
            Host2.Child = _panels[1];
            Host3.Child = _panels[2];
            Host4.Child = _panels[3];

            // These arrays are allocated here and indexed by tile number; MarkPlaying,
            // SetTileStatus and the close button handlers all depend on them existing.
            _slotHasVideo = new bool[_panels.Length];
            _closeBtns = new System.Windows.Forms.Button[_panels.Length];
            _videoViews = new VideoView[_panels.Length];
            _mediaPlayers = new LibVLCSharp.Shared.MediaPlayer[_panels.Length];

            // One pass per tile wires the player, view, border paint, input handlers, close button
            // and status label.
            for (int i = 0; i < _panels.Length; ++i)
            {
                var p = _panels[i];
                // Reading Handle creates the native window now, even if the panel has not been
                // shown yet.
                if (!p.IsHandleCreated) { var _ = p.Handle; } // force HWND so VLC can render on first click

                // The loop variable is copied so each lambda below captures its own tile index
                // rather than the final value of i.
                int idx = i;

                // Local VideoView + MediaPlayer (per slot)
                var mp = new LibVLCSharp.Shared.MediaPlayer(_libVLC);
                // The VideoView starts hidden; until it is shown, the panel's own painting (border
                // and placeholder) is what the user sees.
                var vv = new VideoView
                {
                    MediaPlayer = mp,
                    Dock = DockStyle.Fill,
                    Visible = false
                };
                // The video view, the close button and the status label all share the same parent
                // panel, so z-order calls decide which one is on top.
                p.Controls.Add(vv);
                _videoViews[idx] = vv;
                _mediaPlayers[idx] = mp;

                // --- Ensure overlay behavior ---
                p.BringToFront();
                // Sending the video view to the back keeps the close button and the status label,
                // added later and brought to front, drawn over it.
                vv.SendToBack();      // VideoView stays behind



                // Paint = red when playing
                p.Paint += (s, e) =>
                {
                    // The length check guards against an index outside the flag array; the border
                    // is drawn only while MarkPlaying has set the flag for this tile.
                    if (idx < _slotHasVideo.Length && _slotHasVideo[idx])
                    {
                        // The pen is disposed at the end of each paint.
                        using var pen = new System.Drawing.Pen(System.Drawing.Color.OrangeRed, 3);

                        // The 1 px inset and the minus 3 size keep the 3 px stroke inside the
                        // client area; on a 400x300 panel the rectangle spans 1,1 to 398,298.
                        e.Graphics.DrawRectangle(
                        pen,
                        1,
                        1,
                        p.Width - 3,
                        p.Height - 3);
                    }
                };

                // Per-tile press, drag past 5 px (a drop on another tile moves the playback),
                // double-click and the empty-tile placeholder, on the panel and on its video.
                var slot = new VideoSlotState { index = idx, panel = p, videoView = vv, owner = this };
                // The slot object adds a second Paint handler and owns drag, drop and double-click
                // on both the panel and the video view, so input works whether or not the video is
                // visible.
                p.Paint += slot.OnPanelPaint;
                p.MouseDown += slot.OnPanelMouseDown;
                p.MouseMove += slot.OnPanelMouseMove;
                p.MouseUp += slot.OnPanelMouseUp;
                p.MouseDoubleClick += slot.OnPanelMouseDoubleClick;
                vv.MouseDown += slot.OnVideoMouseDown;
                vv.MouseMove += slot.OnVideoMouseMove;
                vv.MouseUp += slot.OnVideoMouseUp;
                vv.MouseDoubleClick += slot.OnVideoMouseDoubleClick;

                // Close (X) button
                var btn = new System.Windows.Forms.Button
                {
                    Text = "✕",
                    Width = 22,
                    Height = 22,
                    TabStop = false,
                    FlatStyle = FlatStyle.Flat,
                    BackColor = System.Drawing.Color.FromArgb(160, 18, 26, 40),
                    ForeColor = System.Drawing.Color.White,
                    Visible = false,
                    // Top-right anchoring so it stays pinned during resize
                    Anchor = AnchorStyles.Top | AnchorStyles.Right
                };
                // The button sits 6 px from the top-right corner. On a 400 px wide panel it lands
                // at x = 400 - 22 - 6 = 372. If the panel has not been laid out yet, this first
                // position comes from its initial width.
                btn.FlatAppearance.BorderSize = 0;
                btn.Location = new System.Drawing.Point(p.Width - btn.Width - 6, 6);
                // Clicking the X stops only this tile; StopScreen is called without
                // keepFullscreen, so a fullscreen view of the active tile is exited as well.
                btn.Click += (s, e) => StopScreen(idx);
                p.Controls.Add(btn);
                // The button is raised after it is added so it stays above the video view.
                btn.BringToFront();
                _closeBtns[idx] = btn;

                // Keep button pinned to the tile’s top-right (and re-centre the placeholder)
                slot.closeButton = btn;
                // The slot's resize handler is given the button so that it can keep the button
                // pinned when the panel size changes.
                p.Resize += slot.OnPanelResize;

                
                // ---- Per-tile status label (top-left: Local / Device) ----
                var status = new System.Windows.Forms.Label
                {
                    AutoSize = true,
                    Text = "",
                    Visible = false,
                    BackColor = System.Drawing.Color.FromArgb(160, 15, 23, 42),
                    ForeColor = System.Drawing.Color.White,
                    Padding = new System.Windows.Forms.Padding(6, 3, 6, 3),
                    Font = new System.Drawing.Font("Segoe UI", 8.5f, System.Drawing.FontStyle.Bold)
                };

                // The label is pinned to 6,6 on every resize and text change, because AutoSize
                // alters its bounds when the text changes.
                p.Resize += (_, __) =>
                {
                    status.Left = 6;
                    status.Top = 6;
                };

                status.TextChanged += (_, __) =>
                {
                    status.Left = 6;
                    status.Top = 6;
                };

                // The label is raised over the video view; SetTileStatus later raises the close
                // button above it again.
                p.Controls.Add(status);
                status.BringToFront();
                // Clicking the label selects its tile, the same as clicking the tile itself.
                status.Click += (_, __) => SetActiveVideo(idx);
                // Initial placement
                status.Left = 6;
                status.Top = 6;

                // Labels are appended in tile order, so the list index matches the tile index as
                // long as this method runs once.
                _statusLabelsList.Add(status);
            }

            // WinForms handles
            var handles = new List<IntPtr>();
            // Each Handle read creates the native window if it does not exist yet.
            for (int i = 0; i < _panels.Length; i++)
                handles.Add(_panels[i].Handle);

            // Fullscreen panel
            var full = new System.Windows.Forms.Panel { Dock = DockStyle.Fill, BackColor = System.Drawing.ColorTranslator.FromHtml("#121a28") };
            // The fullscreen panel's window is forced into existence so that _fullscreenHwnd holds
            // a valid handle when fullscreen is entered.
            if (!full.IsHandleCreated) { _ = full.Handle; }
            _fullscreenHwnd = full.Handle;

            // Tile 0 starts as the selected tile.
            SetActiveVideo(0);
            return handles;
        }

        /// <summary>
        /// Shows or hides the top-left source badge of one tile. An out-of-range index, a missing
        /// label list or a null label is ignored. Blank text or source None hides the badge and
        /// clears its text. Any other source shows the text; the three known sources also change
        /// the background colour, and other values keep the last colour.
        /// </summary>
        private void SetTileStatus(int index, string text, TileVideoSource src)
        {
            if (_statusLabelsList == null || index < 0 || index >= _statusLabelsList.Count) return;
            var lbl = _statusLabelsList[index];
            if (lbl == null) return;

            // Hiding also blanks the text, and the TextChanged handler then re-pins the label to
            // 6,6.
            if (string.IsNullOrWhiteSpace(text) || src == TileVideoSource.None)
            {
                lbl.Visible = false;
                lbl.Text = "";
                return;
            }

            lbl.Text = text;
            lbl.Visible = true;

            // colours
            if (src == TileVideoSource.LocalFile)
                lbl.BackColor = System.Drawing.Color.FromArgb(190, 16, 185, 129); // emerald
            else if (src == TileVideoSource.DeviceRecorded)
                lbl.BackColor = System.Drawing.Color.FromArgb(190, 59, 130, 246); // blue
            else if (src == TileVideoSource.RtspStream)
                lbl.BackColor = System.Drawing.Color.FromArgb(190, 249, 115, 22); // orange

            // The label goes above the video, and the close button is then raised over it so the X
            // stays clickable where the two overlap.
            lbl.BringToFront();

            // keep close button above label if both shown
            if (_closeBtns != null && index < _closeBtns.Length && _closeBtns[index] != null)
                _closeBtns[index].BringToFront();
        }

        /// <summary>
        /// Moves a tile's playback onto another tile after a drag-and-drop. The method returns
        /// without doing anything if the source has no playback response or its type is None. Local
        /// files are handed to MoveLocalFileBetweenScreens. A destination that already plays
        /// something is swapped instead. Otherwise the device stream is restarted on the
        /// destination handle from the source's preserved window and clock. Errors are logged, not
        /// rethrown.
        /// </summary>
        private void MovePlaybackBetweenScreens(int from, int to)
        {
            try
            {
                if (from == to) return;

                // Need current playback meta
                if (!_lastPlayback.TryGetValue(from, out var meta)) return;

                // A missing type counts as None, which means there is nothing to move.
                var src = _playbackType.GetValueOrDefault(from, PlaybackType.None);
                if (src == PlaybackType.None) return;

                // ---- Local file: move == play same file on the destination tile ----
                if (src == PlaybackType.LocalFile)
                {
                    MoveLocalFileBetweenScreens(from, to);
                    return;
                }

                // ---- Determine destination content ----
                var dstSrc = _playbackType.GetValueOrDefault(to, PlaybackType.None);

                // If destination already has playback (record/local), we SWAP.
                if (dstSrc != PlaybackType.None && _lastPlayback.TryGetValue(to, out _))
                {
                    // When this call is reached, both tiles have a response and a non-None type,
                    // so SwapPlaybackBetweenScreens does not fall back into this method.
                    SwapPlaybackBetweenScreens(from, to);
                    return;
                }

                // Preserve window + clock from source tile (critical for A↔D)
                GetWindowAndClockForSlot(from, meta, out var windowBegin, out var windowEnd, out var clock, out var safeStart);

                // Both tiles go through StopRecordFile before the new playback starts on the
                // destination window.
                StopRecordFile(to);
                StopRecordFile(from);

                var destHwnd = GetScreenHwnd(to);

                // The request starts at safeStart, which is a few seconds before the clock, and
                // ends at the window end. A file name is sent only for by-file playback; by-time
                // playback sends an empty name.
                var req = new RenraTo.Models.PlaybackRequest
                {
                    Channel = meta.Channel,
                    StreamType = meta.StreamType,
                    BeginTime = safeStart.ToString("yyyy-MM-dd HH:mm:ss"),
                    EndTime = windowEnd.ToString("yyyy-MM-dd HH:mm:ss"),
                    FileName = src == PlaybackType.RemoteByFile ? meta.FileName : ""
                };

                // The stream is opened again on the destination panel's HWND; the new response
                // replaces the source's entry for the destination tile.
                var newPb = _svc.StartPlayback(meta.DeviceId, req, destHwnd);

                // Transfer maps
                _playHandles[to] = newPb.PlaybackHandle;
                // The destination inherits the source's type, window and clock, and is marked
                // unpaused with a fresh tick time.
                _lastPlayback[to] = newPb;
                _playbackType[to] = src;

                _uiWindowBegin[to] = windowBegin;
                _uiWindowEnd[to] = windowEnd;
                _currentClock[to] = clock;
                _lastTickUtc[to] = DateTime.UtcNow;
                _isPaused[to] = false;

                // ── Audio: move slot audio to new screen; the old screen keeps none ──
                if (_audio.TryGetValue(from, out var audioSlot))
                {
                    // The slot's audio settings follow the stream; only the handle changes, to the
                    // new playback handle (cast to int), and the source tile is left with no audio
                    // entry.
                    audioSlot.Handle = (int)newPb.PlaybackHandle;
                    _audio[to] = audioSlot;
                    _audio.Remove(from);
                    ApplyVolumeToSlot(to);
                }

                // Clearing the source hides its border, close button and badge; setting the
                // destination shows them with a badge derived from its new type.
                MarkPlaying(from, false);
                MarkPlaying(to, true);

                _activeScreenIndex = to;
                SetActiveVideo(to);

                // Any error from the timeline update is swallowed so that it cannot undo a move
                // that already succeeded.
                try { Timeline4?.SetPlayhead(to, clock); } catch { }
            }
            catch (Exception ex)
            {
                _logger.LogError("[MovePlaybackBetweenScreens();] ERROR", ex);
            }
        }

        /// <summary>
        /// Exchanges the playback of two tiles by restarting each stream on the other tile's
        /// window. Both tiles need a response and a non-None type; otherwise the call falls back to
        /// a plain move. Any pair that includes a local file goes to SwapPlaybackWithLocal. Errors
        /// are logged.
        /// </summary>
        private void SwapPlaybackBetweenScreens(int from, int to)
        {
            try
            {
                if (from == to) return;

                // Need both to be “our payload” to do a true swap cleanly.
                if (!_lastPlayback.TryGetValue(from, out var metaFrom) ||
                    !_lastPlayback.TryGetValue(to, out var metaTo))
                {
                    MovePlaybackBetweenScreens(from, to);
                    return;
                }

                var srcFrom = _playbackType.GetValueOrDefault(from, PlaybackType.None);
                var srcTo = _playbackType.GetValueOrDefault(to, PlaybackType.None);

                if (srcFrom == PlaybackType.None || srcTo == PlaybackType.None)
                {
                    MovePlaybackBetweenScreens(from, to);
                    return;
                }

                // ---------------- Local file swap ----------------
                if (srcFrom == PlaybackType.LocalFile || srcTo == PlaybackType.LocalFile)
                {
                    SwapPlaybackWithLocal(from, to);
                    return;
                }

                // ---------------- Window/clock per slot ----------------
                GetWindowAndClockForSlot(from, metaFrom, out var beginFrom, out var endFrom, out var clkFrom, out var safeFrom);
                // Windows and clocks are read for both tiles before anything is stopped or
                // rewritten, so each stream resumes where it was.
                GetWindowAndClockForSlot(to, metaTo, out var beginTo, out var endTo, out var clkTo, out var safeTo);

                StopRecordFile(from);
                StopRecordFile(to);

                var hwndFrom = GetScreenHwnd(from);
                var hwndTo = GetScreenHwnd(to);

                // Start new playback on OPPOSITE screens with the preserved clocks
                var reqFrom = new RenraTo.Models.PlaybackRequest
                {
                    Channel = metaFrom.Channel,
                    StreamType = metaFrom.StreamType,
                    BeginTime = safeFrom.ToString("yyyy-MM-dd HH:mm:ss"),
                    EndTime = endFrom.ToString("yyyy-MM-dd HH:mm:ss"),
                    FileName = srcFrom == PlaybackType.RemoteByFile ? metaFrom.FileName : ""
                };

                // The from-tile's stream opens on the to-tile's window, and then the to-tile's
                // stream opens on the from-tile's window; the maps are changed only after both
                // calls return.
                var newPbToScreen = _svc.StartPlayback(metaFrom.DeviceId, reqFrom, hwndTo);

                var reqTo = new RenraTo.Models.PlaybackRequest
                {
                    Channel = metaTo.Channel,
                    StreamType = metaTo.StreamType,
                    BeginTime = safeTo.ToString("yyyy-MM-dd HH:mm:ss"),
                    EndTime = endTo.ToString("yyyy-MM-dd HH:mm:ss"),
                    FileName = srcTo == PlaybackType.RemoteByFile ? metaTo.FileName : ""
                };

                var newPbFromScreen = _svc.StartPlayback(metaTo.DeviceId, reqTo, hwndFrom);

                // Commit maps
                _playHandles[from] = newPbFromScreen.PlaybackHandle;
                _lastPlayback[from] = newPbFromScreen;
                _playbackType[from] = srcTo;

                _uiWindowBegin[from] = beginTo;
                _uiWindowEnd[from] = endTo;
                _currentClock[from] = clkTo;

                _playHandles[to] = newPbToScreen.PlaybackHandle;
                _lastPlayback[to] = newPbToScreen;
                _playbackType[to] = srcFrom;

                _uiWindowBegin[to] = beginFrom;
                _uiWindowEnd[to] = endFrom;
                _currentClock[to] = clkFrom;

                // ── Audio swap: each slot's settings follow its track to the new handle ──
                if (_audio.TryGetValue(from, out var audioFrom) &&
                    _audio.TryGetValue(to, out var audioTo))
                {
                    audioFrom.Handle = (int)newPbToScreen.PlaybackHandle;
                    audioTo.Handle = (int)newPbFromScreen.PlaybackHandle;
                    _audio[from] = audioTo;
                    _audio[to] = audioFrom;
                    ApplyVolumeToSlot(from);
                    ApplyVolumeToSlot(to);
                }
                else if (_audio.TryGetValue(from, out var audA) && !_audio.ContainsKey(to))
                {
                    audA.Handle = (int)newPbToScreen.PlaybackHandle; // the from-track now plays on 'to'
                    _audio[to] = audA;
                    _audio.Remove(from);
                    ApplyVolumeToSlot(to);
                }
                else if (_audio.TryGetValue(to, out var audB) && !_audio.ContainsKey(from))
                {
                    audB.Handle = (int)newPbFromScreen.PlaybackHandle;
                    _audio[from] = audB;
                    _audio.Remove(to);
                    ApplyVolumeToSlot(from);
                }

                // Both tiles now show playback, and the destination becomes the active tile.
                MarkPlaying(from, true);
                MarkPlaying(to, true);

                _activeScreenIndex = to;
                SetActiveVideo(to);

                try
                {
                    // Each playhead is set to the clock of the stream that now plays on that tile.
                    Timeline4?.SetPlayhead(from, clkTo);
                    Timeline4?.SetPlayhead(to, clkFrom);
                }
                catch { }
            }
            catch (Exception ex)
            {
                _logger.LogError("[SwapPlaybackBetweenScreens();] ERROR", ex);
            }
        }

        /// <summary>
        /// Moves a local file to another tile. If the source tile has no stored path, or the path
        /// is blank, a message box is shown and nothing changes. A busy destination leads to a
        /// swap. An empty destination gets the file through PlayLocalFile after both tiles are
        /// passed through StopRecordFile.
        /// </summary>
        private void MoveLocalFileBetweenScreens(int from, int to)
        {
            try
            {
                if (from == to) return;

                if (!_localFilePaths.TryGetValue(from, out var p) || string.IsNullOrWhiteSpace(p))
                {
                    System.Windows.MessageBox.Show("Local file path not available for this slot.");
                    return;
                }

                // If destination currently has something, do a local<->local swap
                var dstSrc = _playbackType.GetValueOrDefault(to, PlaybackType.None);
                if (dstSrc != PlaybackType.None && _lastPlayback.TryGetValue(to, out _))
                {
                    SwapPlaybackWithLocal(from, to);
                    return;
                }

                // Destination empty: move file to destination, clear source
                StopRecordFile(to);
                StopRecordFile(from);

                // Nothing in this method changes the source tile's maps or its playing mark.
                PlayLocalFile(to, p);
            }
            catch (Exception ex)
            {
                _logger.LogError("[MoveLocalFileBetweenScreens();] ERROR", ex);
            }
        }

        /// <summary>
        /// Handles swaps where at least one side is a local file. Two local files are swapped by
        /// playing each path on the other tile. In a mixed pair, the device stream is restarted on
        /// the local tile from its preserved window and clock, and then the local file is played on
        /// the device tile. Errors are logged.
        /// </summary>
        private void SwapPlaybackWithLocal(int from, int to)
        {
            try
            {
                var srcFrom = _playbackType.GetValueOrDefault(from, PlaybackType.None);
                var srcTo = _playbackType.GetValueOrDefault(to, PlaybackType.None);

                // Local <-> Local: just swap VLC playback (no reconnect)
                if (srcFrom == PlaybackType.LocalFile && srcTo == PlaybackType.LocalFile)
                {
                    // Both paths have to exist; if either is missing, the user sees a message and
                    // neither tile changes.
                    if (!_localFilePaths.TryGetValue(from, out var pFrom) || !_localFilePaths.TryGetValue(to, out var pTo))
                    {
                        System.Windows.MessageBox.Show("Local file path missing for swap.");
                        return;
                    }

                    StopRecordFile(from);
                    StopRecordFile(to);

                    // The paths were captured before these calls, so the first PlayLocalFile
                    // cannot change the path used by the second.
                    PlayLocalFile(from, pTo);
                    PlayLocalFile(to, pFrom);
                    return;
                }

                // One is local, the other is device record
                int localSlot = (srcFrom == PlaybackType.LocalFile) ? from : to;
                int deviceSlot = (localSlot == from) ? to : from;

                if (!_localFilePaths.TryGetValue(localSlot, out var localPath))
                {
                    System.Windows.MessageBox.Show("Local file path missing for swap.");
                    return;
                }

                // Without a device response there is nothing to restart, so the method returns
                // quietly.
                if (!_lastPlayback.TryGetValue(deviceSlot, out var meta))
                    return;

                var deviceSrc = _playbackType.GetValueOrDefault(deviceSlot, PlaybackType.None);
                if (deviceSrc == PlaybackType.None)
                {
                    // Device slot had nothing (shouldn't happen here) — just move
                    MoveLocalFileBetweenScreens(localSlot, deviceSlot);
                    return;
                }

                // Preserve device window/clock from deviceSlot (critical for A↔D)
                GetWindowAndClockForSlot(deviceSlot, meta, out var windowBegin, out var windowEnd, out var clock, out var safeStart);

                // Stop both
                StopRecordFile(localSlot);
                StopRecordFile(deviceSlot);

                // Move device playback to local slot
                var dstHwnd = GetScreenHwnd(localSlot);
                // Only the local tile's handle is used for the new device stream; the device tile
                // is given its local file afterwards through PlayLocalFile.
                GetScreenHwnd(deviceSlot);

                // The request is built the same way as in a plain move: it starts at safeStart and
                // ends at the window end, and a file name is sent only for by-file playback.
                var req = new RenraTo.Models.PlaybackRequest
                {
                    Channel = meta.Channel,
                    StreamType = meta.StreamType,
                    BeginTime = safeStart.ToString("yyyy-MM-dd HH:mm:ss"),
                    EndTime = windowEnd.ToString("yyyy-MM-dd HH:mm:ss"),
                    FileName = deviceSrc == PlaybackType.RemoteByFile ? meta.FileName : ""
                };

                var newPb = _svc.StartPlayback(meta.DeviceId, req, dstHwnd);

                // Transfer maps onto localSlot
                _playHandles[localSlot] = newPb.PlaybackHandle;
                _lastPlayback[localSlot] = newPb;
                _playbackType[localSlot] = deviceSrc;

                _uiWindowBegin[localSlot] = windowBegin;
                _uiWindowEnd[localSlot] = windowEnd;
                _currentClock[localSlot] = clock;
                _lastTickUtc[localSlot] = DateTime.UtcNow;
                _isPaused[localSlot] = false;

                // The local tile gets a new audio entry for the device stream, muted with volume
                // 85, rather than keeping any earlier settings.
                _audio[localSlot] = new SlotAudio { Handle = (int)newPb.PlaybackHandle, Volume = 85, Muted = true };
                ApplyVolumeToSlot(localSlot);

                // Only the local tile is marked here, so its badge now reflects the device type.
                MarkPlaying(localSlot, true);

                // Start local file on deviceSlot
                PlayLocalFile(deviceSlot, localPath);
            }
            catch (Exception ex)
            {
                _logger.LogError("[SwapPlaybackWithLocal();] ERROR", ex);
            }
        }

        /// <summary>
        /// Gives the window and clock a tile should resume from. The cached UI window is used when
        /// both ends exist and the end is after the begin; otherwise the window is parsed from the
        /// response. A clock that is missing, default or outside the window becomes the window
        /// begin. safeStart is the clock minus 5 s, but never earlier than the begin.
        /// </summary>
        private void GetWindowAndClockForSlot(
    int slot,
    RenraTo.Models.PlaybackResponse meta,
    out DateTime windowBegin,
    out DateTime windowEnd,
    out DateTime clock,
    out DateTime safeStart)
        {
            // Prefer per-slot cached window
            if (!_uiWindowBegin.TryGetValue(slot, out windowBegin) ||
                !_uiWindowEnd.TryGetValue(slot, out windowEnd) ||
                windowEnd <= windowBegin)
            {
                // A failed parse leaves DateTime.MinValue. An end that is not after the begin is
                // replaced by begin plus 30 minutes; for example, begin 10:00 with an empty end
                // gives a window of 10:00 to 10:30.
                DateTime.TryParse(meta.BeginTime, out windowBegin);
                DateTime.TryParse(meta.EndTime, out windowEnd);
                if (windowEnd <= windowBegin) windowEnd = windowBegin.AddMinutes(30);
            }

            // Prefer per-slot cached clock
            if (!_currentClock.TryGetValue(slot, out clock) || clock == default)
                clock = windowBegin;

            // Clamp
            if (clock < windowBegin || clock > windowEnd) clock = windowBegin;

            // Little safety back-off so VLC snaps onto the right frame on new screen
            safeStart = clock.AddSeconds(-5);
            // Example: window 10:00 to 10:30 with clock 10:12:00 gives safeStart 10:11:55. With
            // clock 10:00:03, safeStart is clamped back to 10:00:00.
            if (safeStart < windowBegin) safeStart = windowBegin;
        }

        /// <summary>
        /// Works out the tile index from the Tag of a Border or a WindowsFormsHost, which can be an
        /// int or a numeric string ("2" gives 2). An unknown sender or tag leaves the index at -1,
        /// and the click is ignored.
        /// </summary>
        private void TileHost_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            int idx = -1;

            if (sender is System.Windows.Controls.Border b)
            {
                if (b.Tag is int i) idx = i;
                else if (b.Tag is string s && int.TryParse(s, out var j)) idx = j;
            }
            else if (sender is System.Windows.Forms.Integration.WindowsFormsHost h)
            {
                if (h.Tag is int i) idx = i;
                else if (h.Tag is string s && int.TryParse(s, out var j)) idx = j;
            }

            // Every valid click first selects the tile; a second click in quick succession also
            // toggles fullscreen and marks the event handled.
            if (idx < 0) return;

            // Single left-click: select this tile (and give it focus)
            SetActiveVideo(idx);

            // Double left-click: toggle fullscreen for that tile
            if (e.ClickCount == 2)
            {
                HandleTileDoubleClick(idx);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Toggles fullscreen for a tile. Double-clicking the tile that is already fullscreen
        /// exits. Double-clicking another tile while one is fullscreen exits and then enters the
        /// new one; for example, tile 1 fullscreen, double-click tile 3, and tile 3 becomes
        /// fullscreen. The flags and the button glyph are updated after each enter or exit.
        /// </summary>
        public void HandleTileDoubleClick(int idx)
        {
            SetActiveVideo(idx);

            if (_isFullscreen)
            {
                if (_fullscreenIndex == idx)
                {
                    ExitFullscreen();
                    _isFullscreen = false;
                    _fullscreenIndex = -1;
                    FullscreenBtn.Content = "☐";
                }
                else
                {
                    ExitFullscreen();
                    EnterFullscreen(idx);
                    _fullscreenIndex = idx;
                    _isFullscreen = true;
                    FullscreenBtn.Content = "⿻";
                }
            }
            else
            {
                EnterFullscreen(idx);
                _fullscreenIndex = idx;
                _isFullscreen = true;
                FullscreenBtn.Content = "⿻";
            }
        }

        /// <summary>
        /// Records whether a tile is playing and refreshes everything that depends on it.
        /// Invalidate repaints the red border, the close button is shown only while playing, and
        /// the badge text comes from the tile's type. An out-of-range index is ignored.
        /// </summary>
        private void MarkPlaying(int index, bool playing)
        {
            if (index < 0 || index >= _slotHasVideo.Length) return;
            _slotHasVideo[index] = playing;
            _panels[index].Invalidate();

            // close (X) button visibility = playing state
            if (_closeBtns != null && index < _closeBtns.Length && _closeBtns[index] != null)
            {
                _closeBtns[index].Visible = playing;
                if (playing)
                {
                    _closeBtns[index].BringToFront();
                }
            }

            // status label visibility = playing state
            if (_statusLabelsList != null && index < _statusLabelsList.Count)
            {
                // A stopped tile loses its badge; a playing tile shows LOCAL FILE, DEVICE RECORD,
                // or nothing for any other type.
                if (!playing)
                {
                    SetTileStatus(index, "", TileVideoSource.None);
                }
                else
                {
                    // set based on source type
                    var t = _playbackType.GetValueOrDefault(index, PlaybackType.None);
                    if (t == PlaybackType.LocalFile)
                        SetTileStatus(index, "LOCAL FILE", TileVideoSource.LocalFile);
                    else if (t == PlaybackType.RemoteByTime || t == PlaybackType.RemoteByFile)
                        SetTileStatus(index, "DEVICE RECORD", TileVideoSource.DeviceRecorded);
                    else
                        SetTileStatus(index, "", TileVideoSource.None);
                }
            }
        }

        /// <summary>
        /// Stops one tile. Fullscreen is exited first when the overlay is visible and this is the
        /// active tile, unless keepFullscreen is set. Stop is sent only for a handle above 0, and
        /// any error from it is ignored. The handle, response, clock and window entries are removed
        /// either way, and the tile is marked stopped and paused.
        /// </summary>
        private void StopScreen(int index, bool keepFullscreen = false)
        {
            // if this tile is fullscreen and we're NOT in a transfer, leave fullscreen first
            if (!keepFullscreen && Overlay.Visibility == System.Windows.Visibility.Visible && _activeScreenIndex == index)
            {
                try { ExitFullscreen(); } catch { }
            }

            if (_playHandles.TryGetValue(index, out var playbackHandle) && playbackHandle > 0)
            {
                try { _svc.StopPlayback(playbackHandle); }
                catch { /* tolerate already-stopped playback */ }
            }

            // cleanup maps regardless (so labels/buttons update even if handle was 0)
            _playHandles.Remove(index);
            _lastPlayback.Remove(index);

            // The tile is marked paused rather than removed from the paused map, so later reads
            // find an entry for it.
            _isPaused[index] = true;
            _currentClock.Remove(index);
            _uiWindowBegin.Remove(index);
            _uiWindowEnd.Remove(index);

            // reflect visual state
            MarkPlaying(index, false);
            // The play/pause glyph belongs to the active tile only, so it is reset only when the
            // stopped tile is the active one.
            if (_activeScreenIndex == index)
                PlayPauseBtn.Content = "▶";
        }

        #region Saved devices

        private async void LoadSavedDevices()
        {

            // clean list
            ClearSidebarDevices();
            // Read saved JSON string
            List<DeviceInfo> devices = JsonConvert
                              .DeserializeObject<List<DeviceInfo>>(Properties.Settings.Default.DeviceData)
                              ?? new List<DeviceInfo>();

            // Only the first match is removed; any further entries with the same Ip stay in the
            // list and in the saved settings.
            string deleteId = "0.0.0.0";
            
            var matchingDevice = devices.FirstOrDefault(d => d.Ip == deleteId);
                if (matchingDevice != null)
                {
                    // Remove the matching device from the list
                    devices.Remove(matchingDevice);
                }
             
            // Serialize the modified list back to JSON
            string modifiedJson = JsonConvert.SerializeObject(devices, Formatting.Indented);

            // Save the new data back to the settings
            Properties.Settings.Default.DeviceData = modifiedJson;
            // The settings are saved even when nothing was removed.
            Properties.Settings.Default.Save(); // Persist the change
                                                 // Display results in sidebar
            try
            {
                if (devices != null)
                {

                    foreach (var device in devices)
                    {
                        AddDeviceToSidebar(device);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("Failed to load saved devices:\n" + ex.Message, ex);
                return;
            }
        }

        /// <summary>
        /// Removes every child of the device list panel, so entries are not duplicated when
        /// LoadSavedDevices runs again.
        /// </summary>
        private void ClearSidebarDevices()
        {
            DeviceList.Children.Clear();
        }

        #endregion
    }
}
