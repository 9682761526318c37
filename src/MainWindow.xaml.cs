/*
 * Drives a four-tile recorder playback window and a separate LibVLC player. The constructor wires
 * services, the LibVLC player, timeline callbacks and a 50 ms DispatcherTimer. The timer's
 * handlers advance each screen's `_currentClock` by real elapsed time scaled by that screen's
 * speed, clamp it to the screen's Begin/End window, and map the active screen's clock to a 0–100
 * `SeekSlider` position. Dragging the slider thumb ends in `SeekFromSlider`, which pauses, calls
 * `SeekTo`, briefly suppresses timer updates and resumes. Fullscreen moves a tile's
 * `WindowsFormsHost` into `FullscreenSlot` and later puts it back. Per-screen state lives in
 * dictionaries keyed by screen index 0–3.
 */
using LibVLCSharp.Shared;
using LibVLCSharp.WinForms;
using LibVLCSharp.WPF;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using RenraTo.Controls;
using RenraTo.Models;
using RenraTo.Services;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using Cursors = System.Windows.Input.Cursors;
using DataFormats = System.Windows.Forms.DataFormats;
using DragEventArgs = System.Windows.DragEventArgs;
using Image = System.Windows.Controls.Image;
using ListBox = System.Windows.Controls.ListBox;
using MessageBox = System.Windows.MessageBox;
using Size = System.Drawing.Size;




namespace RenraTo
{
    public partial class MainWindow : System.Windows.Window
    {
        private int _activeVideoIndex;
        private bool _isFullscreen;
        private bool _isSyncPlayEnabled;
        private Border[] _borders;
        private TextBlock[] _activeLabels;
        private DispatcherTimer _timer;
        private Dictionary<int, VideoState> _videoStates;


        /// <summary>
        /// Per-screen playback window. Each tick clamps the clock to the End value, and the slider
        /// percentage is measured from Begin to End.
        /// </summary>
        private readonly Dictionary<int, DateTime> _uiWindowBegin = new();
        private readonly Dictionary<int, DateTime> _uiWindowEnd = new();


        private readonly INvrService _svcCgi;
        private readonly JfSdkService _svc;
        private bool _renderHostsInitialized = false;

        private IntPtr[] _renderHwnds = new IntPtr[4];
        /// <summary>
        /// A screen counts as live only when it has an entry here with a value above zero; the tick
        /// handlers and the timeline drag handler require this.
        /// </summary>
        private Dictionary<int, long> _playHandles = new();
        private long _playbackHandle = 0;

        /// <summary>
        /// `UiTick_UpdatePlaybackUi` does nothing for a screen that has no entry here, even if it
        /// has a live handle.
        /// </summary>
        private Dictionary<int, PlaybackResponse> _lastPlayback = new();
        /// <summary>
        /// A missing key is treated as playing by every reader in this window.
        /// </summary>
        private Dictionary<int, bool> _isPaused = new();
        private System.Windows.Forms.Panel[] _panels;

        /// <summary>
        /// -1 means no tile is fullscreen; `ExitFullscreen` resets it to -1.
        /// </summary>
        private int _fullscreenIndex = -1;

        /// <summary>
        /// Displayed playback time per screen. It is advanced locally on each tick rather than read
        /// back from the recorder.
        /// </summary>
        private Dictionary<int, DateTime> _currentClock = new();
        /// <summary>
        /// Wall-clock time of each screen's last tick. The next tick's elapsed time is measured
        /// from this value.
        /// </summary>
        private Dictionary<int, DateTime> _lastTickUtc = new();
        private readonly Dictionary<int, PlaybackType> _playbackType = new();

        // SheetSystmenet
        private readonly IGoogleSheetsService _sheets;
        private readonly IEmailService _emailService;



        List<System.Windows.Forms.Label> _statusLabelsList = new List<System.Windows.Forms.Label>();

        private int _activeScreenIndex = 0;

        bool[] _slotHasVideo;
        public ObservableCollection<MediaItem> Playlist { get; } = new();

        int _dragSourceIndex = -1;

        private IntPtr _fullscreenHwnd = IntPtr.Zero;
        private LibVLC _libVLC;
        private LibVLCSharp.Shared.MediaPlayer[] _mediaPlayers;
        private LibVLCSharp.WinForms.VideoView[] _videoViews;
        private readonly long[] _rtspStartTicks = new long[4];

        private Dictionary<int, string> _localFilePaths = new();

        System.Windows.Forms.Button[] _closeBtns = Array.Empty<System.Windows.Forms.Button>();

        private int _activeSlotIndex = 0;

        /// <summary>
        /// Both tick handlers return early until this moment. `SeekFromSlider` sets it 300 ms
        /// ahead.
        /// </summary>
        private DateTime _suppressUiUntil = DateTime.MinValue;

        private WindowsFormsHost _currentHost = null;
        private Border _originalBorderOfCurrentHost = null;
        DispatcherTimer _uiTimer;
        private readonly ILoggingService _logger;
        private readonly UpgradeService _upgrade;
        // === Tile drag ===
        private bool _isTileDragging = false;
        private System.Drawing.Point _dragStartPoint;
        private const int TileDragThreshold = 5;

        private LibVLCSharp.Shared.MediaPlayer _mp;
        private bool _isDraggingSeek;
        private bool _internalSeekUpdate;
        private DispatcherTimer _rtspUiTimer;
        /// <summary>
        /// Raised around every code-driven write to `SeekSlider.Value` and cleared in a finally
        /// block, so it is false again even when the write throws.
        /// </summary>
        private bool _programmaticSet;
        /// <summary>
        /// True between the slider thumb's DragStarted and DragCompleted. Both tick handlers skip
        /// their work while it is set.
        /// </summary>
        private bool _isUserSeeking;
        private double _pendingSeekPercent;
        private bool _seekingNow;
        private long _activeDownloadHandle;
        private CancellationTokenSource _dlCts;
        private bool _clipMarkActive;
        private DateTime? _clipStartTime;
        private bool _isFullscreenPlain;
        private WindowState _prevState;
        private WindowStyle _prevStyle;
        private ResizeMode _prevResize;
        private bool _prevTopmost;
        private bool _rtspDupMsgShown;
        private System.Windows.Controls.Primitives.Popup _downloadPopup;
        private string _activeDownloadPath = "";

        /// <summary>
        /// The step value, not the label, picks the clock multiplier in `GetSpeedMultiplier`.
        /// </summary>
        private readonly (string label, int step)[] _speedLevels =
        {
            ("-4x", -4), ("-2x", -2), ("-1x", -1), ("1x", 0), ("2x", 1), ("4x", 2)
        };
        private readonly Dictionary<int, int> _speedIndexPerScreen = new();


        // === Audio state (per screen) ===
        private readonly Dictionary<int, SlotAudio> _audio = new();


        /// <summary>
        /// The order matters here: XAML elements must exist before the arrays and selectors are
        /// touched, and LibVLC must be initialized before any player is created.
        /// </summary>
        public MainWindow(INvrService svcCgi, IGoogleSheetsService sheets, IEmailService emailService, ILoggingService logger, UpgradeService upgrade)



        {
            _svc = new JfSdkService(logger);
            _logger = logger;
            _upgrade = upgrade;

            // Creates the named XAML elements (`Border1`–`Border4`, `SeekSlider`, `Timeline4` and
            // so on) that every later line depends on.
            InitializeComponent();

            ModeSelector.SelectedIndex = 0;
            typeofrecording.SelectedIndex = 0;
            _svcCgi = svcCgi;
            // Fills `_borders` and `_videoStates` for screens 0–3 and selects screen 0 as active.
            InitializeArrays();
            InitDownloadButton();
            // Initialize the LibVLC core
            Core.Initialize();
            // `Core.Initialize` on the previous line loads the native LibVLC libraries, and this
            // constructor needs them.
            _libVLC = new LibVLC();
            // The plain player (Storage panel) plays into its own view.
            _mp = new LibVLCSharp.Shared.MediaPlayer(_libVLC);
            PlainVideoView.MediaPlayer = _mp;
           
            EnsureRenderHosts();
       
            LoadSavedDevices();

            _sheets = sheets;
            _emailService = emailService;

          
            UpdateSliderTimeLabels();


            // Wire the timeline's scrub callback to the seek logic
            Timeline4.SeekRequested += Timeline4_SeekRequested;

            // Wire SyncPlay drag -> seek all panes
            Timeline4.SyncSeekRequested += Timeline4_SyncSeekRequested;

            // Escape is only handled while the fullscreen overlay is visible. Otherwise the key
            // passes through unhandled.
            this.PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Escape && Overlay.Visibility == Visibility.Visible)
                {
                    ExitFullscreen();
                    e.Handled = true;
                }
            };



            // Places screen 0's playhead only if screen 0 already has a clock value.
            if (_currentClock.TryGetValue(0, out var t0))
                Timeline4.SetPlayhead(0, t0);

            // show the timeline window for screen 0
            Timeline4.SetWindow(
                _uiWindowBegin.GetValueOrDefault(0),
                _uiWindowEnd.GetValueOrDefault(0));

            // Drag-to-seek lands here (when you release the playhead) and reuses the seek code.
            Timeline4.SeekRequested += (screenIdx, when) =>
            {
                // This is a second `SeekRequested` subscriber next to `Timeline4_SeekRequested`,
                // and both run on each request. A drop on a screen without a live handle is
                // ignored.
                if (_playHandles.TryGetValue(screenIdx, out var handle) && handle > 0)
                {
                    SeekTo(handle, screenIdx, when);
                    SetActiveVideo(screenIdx);
                }
            };

            // At 50 ms the handlers run about 20 times a second. They are called in subscription
            // order: the active-screen update, then the four-tile update, then the plain player.
            _uiTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
            _uiTimer.Tick += UiTick_UpdatePlaybackUi;
            _uiTimer.Tick += UiTick_UpdatePlaybackUifourrow;
            _uiTimer.Tick += (s, e) => UpdatePlainPlayerUI();
            _uiTimer.Start();

            // Seeds each screen's last tick so the first elapsed time is measured from
            // construction.
            for (int i = 0; i < 4; i++)
                _lastTickUtc[i] = DateTime.UtcNow;




            // The final `true` registers for the event even when it is already marked handled, so
            // the flag is set whenever the thumb drag starts.
            SeekSlider.AddHandler(System.Windows.Controls.Primitives.Thumb.DragStartedEvent,
    new System.Windows.Controls.Primitives.DragStartedEventHandler((s, e) => { _isUserSeeking = true; }),
    true);

            // Releasing the thumb clears the freeze and seeks to the released position.
            SeekSlider.AddHandler(System.Windows.Controls.Primitives.Thumb.DragCompletedEvent,
                new System.Windows.Controls.Primitives.DragCompletedEventHandler((s, e) => { _isUserSeeking = false; SeekFromSlider(); }),
                true);


        }




        /// <summary>
        /// Advances only the active screen's clock and slider. Example: 50 ms elapsed at step 1
        /// gives a multiplier of 1.8, so the clock moves 90 ms.
        /// </summary>
        private void UiTick_UpdatePlaybackUi(object sender, EventArgs e)
        {
            try
            {

                if (DateTime.UtcNow < _suppressUiUntil) return;
                // Skipping ticks during a drag keeps the slider from jumping back under the user's
                // thumb.
                if (_isUserSeeking) return;   // freeze UI while user drags

                int idx = _activeScreenIndex;

                // 1) we need a live handle
                if (!_playHandles.TryGetValue(idx, out var handle) || handle <= 0) return;
                if (!_lastPlayback.TryGetValue(idx, out var play)) return;

                // 2) elapsed-driven clock (only while actually playing)
                bool paused = _isPaused.ContainsKey(idx) && _isPaused[idx];
                var now = DateTime.UtcNow;
                // On the first tick for a screen the default is `now`, so the elapsed time is
                // zero. Resetting `_lastTickUtc` here means the four-tile handler that runs next
                // sees almost no elapsed time for this screen, so it is not advanced twice.
                var dt = now - _lastTickUtc.GetValueOrDefault(idx, now);
                _lastTickUtc[idx] = now;

                // Advance clock as real-time elapsed
                if (!paused && _currentClock.TryGetValue(idx, out var cur))
                {
                    // read the current speed of this screen (defaults to 1.0)
                    double mult = GetSpeedMultiplier(idx);
                    var adv = TimeSpan.FromMilliseconds(dt.TotalMilliseconds * mult);
                    cur = cur.Add(adv);
                    // Stops the clock at the window end instead of running past the recording.
                    if (_uiWindowEnd.TryGetValue(idx, out var endAbs) && cur > endAbs) cur = endAbs;
                    _currentClock[idx] = cur;

                    // slider based on current clock
                    if (_uiWindowBegin.TryGetValue(idx, out var wb) &&
                        _uiWindowEnd.TryGetValue(idx, out var we) &&
                        we > wb)
                    {
                        var pct = (cur - wb).TotalSeconds / (we - wb).TotalSeconds * 100.0;
                        _programmaticSet = true;
                        try { SeekSlider.Value = Math.Max(0, Math.Min(100, pct)); }
                        finally { _programmaticSet = false; }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("[UiTick_UpdatePlaybackUi();] ERROR", ex);
            }
        }

        double GetSpeedMultiplier(int screen)
        {
            int idx = GetSpeedIndexForScreen(screen);
            // An index outside `_speedLevels` falls back to normal speed.
            if (idx < 0 || idx >= _speedLevels.Length) return 1.0;
            int step = _speedLevels[idx].step;
            // Negative steps give multipliers below 1, so "-4x" slows the clock to 0.255 of real
            // time rather than running it backwards.
            return step switch
            {
                -4 => 0.255,
                -2 => 0.5,
                -1 => 0.7,
                0 => 1.0,
                1 => 1.8,
                2 => 3.5,
                _ => 1.0
            };
        }
        // Smooth UI: never query the NVR socket here
        private void UiTick_UpdatePlaybackUifourrow(object sender, EventArgs e)
        {
            try
            {
                if (DateTime.UtcNow < _suppressUiUntil) return;
                if (_isUserSeeking) return;

                // With SyncPlay on, playheads are not set per tile here; `UpdateTimelineCursor`
                // later moves all of them to the active screen's clock.
                bool lockToGlobal = SyncPlayCheckBox?.IsChecked == true;

                // 1) smooth clocks per tile
                var now = DateTime.UtcNow;
                for (int i = 0; i < 4; i++)
                {
                    // Tiles with no clock are skipped entirely, including their playhead.
                    if (!_currentClock.TryGetValue(i, out var tClk)) continue;

                    bool paused = _isPaused.TryGetValue(i, out var p) && p;
                    var last = _lastTickUtc.GetValueOrDefault(i, now);
                    var dt = now - last;
                    _lastTickUtc[i] = now;

                    // A paused tile keeps its clock but still has its elapsed-time baseline reset,
                    // so resuming does not add the paused time.
                    if (!paused)
                    {
                        double mult = GetSpeedMultiplier(i); // <-- use per-screen speed
                        var adv = TimeSpan.FromMilliseconds(dt.TotalMilliseconds * mult);
                        tClk = tClk.Add(adv);

                        if (_uiWindowEnd.TryGetValue(i, out var endAbs) && tClk > endAbs)
                            tClk = endAbs;

                        _currentClock[i] = tClk;
                    }

                    // Paused tiles are still drawn, at their unchanged clock.
                    if (!lockToGlobal)
                        Timeline4?.SetPlayhead(i, tClk);
                }

                // 2) move active slider from its own clock
                int idx = _activeScreenIndex;
                // Without a clock for the active screen, neither the cursor nor the slider is
                // updated.
                if (!_currentClock.TryGetValue(idx, out var tNow)) return;

                UpdateTimelineCursor(idx, tNow);

                if (_uiWindowBegin.TryGetValue(idx, out var wb) &&
                    _uiWindowEnd.TryGetValue(idx, out var we) &&
                    we > wb)
                {
                    var pct = (tNow - wb).TotalSeconds / (we - wb).TotalSeconds * 100.0;
                    _programmaticSet = true;
                    try { SeekSlider.Value = Math.Max(0, Math.Min(100, pct)); }
                    finally { _programmaticSet = false; }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("[UiTick_UpdatePlaybackUifourrow();] ERROR", ex);
            }
        }

        /// <summary>
        /// SyncPlay on: shows the global cursor and moves every playhead to `currentTime`. SyncPlay
        /// off: hides the global cursor.
        /// </summary>
        private void UpdateTimelineCursor(int screenIndex, DateTime currentTime)
        {
            try
            {
                if (Timeline4 == null) return;

                if (SyncPlayCheckBox?.IsChecked == true)
                {
                    Timeline4.SetGlobalCursor(currentTime);
                    Timeline4.SetAllPlayheads(currentTime);
                }
                else
                {
                    Timeline4.HideGlobalCursor();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("[UpdateTimelineCursor();] ERROR", ex);
            }
        }

        /// <summary>
        /// Converts the slider percentage to an absolute time inside the active window. Example:
        /// window 10:00–10:40 with the slider at 50 gives 10:20.
        /// </summary>
        private void SeekFromSlider()
        {
            try
            {
                if (!TryGetActiveHandle(out var handle, out var play)) return;
                // Seeking needs a by-time window. Without one the user gets a message and nothing
                // is sent.
                if (!_uiWindowBegin.TryGetValue(_activeScreenIndex, out var wb) ||
                    !_uiWindowEnd.TryGetValue(_activeScreenIndex, out var we) ||
                    we <= wb)
                {
                    System.Windows.MessageBox.Show("Seek needs Begin/End window (by-time playback).");
                    return;
                }

                double pct = SeekSlider.Value / 100.0;
                var when = wb + TimeSpan.FromTicks((long)((we - wb).Ticks * pct));

                int idx = _activeScreenIndex;
                // The earlier state is captured so that only playback that was running gets paused
                // and resumed around the seek.
                bool wasPaused = _isPaused.ContainsKey(idx) && _isPaused[idx];

                // while scrubbing, temporarily halt clock progression
                try { if (!wasPaused) _svc.PausePlayback(handle, true /*playPause=true*/); } catch (Exception ex) { _logger.LogError("[PausePlayback] ERROR", ex); }

                // SeekTo does decode+show
                SeekTo(handle, idx, when);

                // ignore UI updates for a brief moment while the decoder recreates
                _suppressUiUntil = DateTime.UtcNow.AddMilliseconds(300);

                // Resume only if it was playing before
                try
                {
                    // A screen that was paused before the seek stays paused.
                    if (!wasPaused)
                    {
                        _svc.PausePlayback(handle, false /*resume*/);
                        _isPaused[idx] = false;
                        PlayPauseBtn.Content = "⏸";
                    }
                }
                catch (Exception ex) { _logger.LogError("[PausePlayback] ERROR", ex); }

                // Restarts elapsed-time measurement so the time spent seeking is not added to the
                // clock on the next tick.
                _lastTickUtc[idx] = DateTime.UtcNow;

                _programmaticSet = true;
                // Writes back the requested percentage, clamped to 0–100, as a code-driven change.
                try { SeekSlider.Value = Math.Max(0, Math.Min(100, pct * 100.0)); }
                finally { _programmaticSet = false; }

            }
            catch (Exception ex)
            {
                _logger.LogError("[SeekFromSlider();] ERROR", ex);
            }
        }

        private void InitializeArrays()
        {
            try
            {
                _borders = new Border[] { Border1, Border2, Border3, Border4 };
                _videoStates = new Dictionary<int, VideoState>();
                for (int i = 0; i < 4; i++)
                {
                    // Each screen 0–3 gets its own fresh `VideoState`.
                    _videoStates[i] = new VideoState();
                }

                // Set first video as active
                SetActiveVideo(0);
            }
            catch (Exception ex)
            {
                _logger.LogError("[InitializeArrays();] ERROR", ex);
            }
        }

        /// <summary>
        /// The tile index comes from the sender's `Tag`, either an int or a numeric string. Any
        /// other sender or tag leaves the index at -1 and the click is ignored.
        /// </summary>
        private void VideoPanel_Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                int clickedIndex = -1;

                // Handle both Border and WindowsFormsHost
                if (sender is Border border)
                {
                    // Convert object → int or string directly
                    if (border.Tag is int t1)
                        clickedIndex = t1;
                    else if (border.Tag is string s1 && int.TryParse(s1, out int parsed1))
                        clickedIndex = parsed1;
                }
                else if (sender is WindowsFormsHost host)
                {
                    if (host.Tag is int t2)
                        clickedIndex = t2;
                    else if (host.Tag is string s2 && int.TryParse(s2, out int parsed2))
                        clickedIndex = parsed2;
                }

                if (clickedIndex < 0) return;

                // Normal click selects the tile
                SetActiveVideo(clickedIndex);

                // Double-click = fullscreen or restore
                if (e.ClickCount == 2)
                {
                    HandleTileDoubleClick(clickedIndex);
                    e.Handled = true;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("[VideoPanel_Click();] ERROR", ex);
            }
        }

        /// <summary>
        /// Maps screen indices 0–3 to the four XAML hosts. Any other index throws.
        /// </summary>
        private WindowsFormsHost GetHostByIndex(int index)
        {
            return index switch
            {
                0 => Host1,
                1 => Host2,
                2 => Host3,
                3 => Host4,
                _ => throw new ArgumentOutOfRangeException(nameof(index))
            };
        }

        /// <summary>
        /// Same mapping as `GetHostByIndex` for the tile borders; out-of-range indices throw.
        /// </summary>
        private Border GetBorderByIndex(int index)
        {
            return index switch
            {
                0 => Border1,
                1 => Border2,
                2 => Border3,
                3 => Border4,
                _ => throw new ArgumentOutOfRangeException(nameof(index))
            };
        }

        /// <summary>
        /// Moves the tile's host out of its grid and into `FullscreenSlot`, hides the tile grid,
        /// and records what is needed to put it back.
        /// </summary>
        private void EnterFullscreen(int index)
        {
            try
            {
                // Flip the full-screen button icon when called:
                FullscreenBtn.Content = "⿻";   // restore icon
                // The icon is changed before these lookups, so an out-of-range index still leaves
                // the restore icon set; the exception is logged below.
                WindowsFormsHost host = GetHostByIndex(index);
                Border border = GetBorderByIndex(index);

                // Guard: already in fullscreen with same host → do nothing
                if (_currentHost == host && Overlay.Visibility == Visibility.Visible)
                    return;

                // Find the mounted video host INSIDE this border
                if (border.Child is not Grid container)
                    return;

                // A tile whose grid holds no `WindowsFormsHost` is left unchanged.
                var mounted = container.Children.OfType<WindowsFormsHost>().FirstOrDefault();
                if (mounted == null)
                    return;

                // Remove host from its original place
                container.Children.Remove(host);

                // If some other tile is currently fullscreen, exit fullscreen first
                if (FullscreenSlot.Content != null)
                    ExitFullscreen();

                // Put host into full screen (main window area)
                FullscreenSlot.Content = host;

                // Show the overlay
                Overlay.Visibility = Visibility.Visible;
                GridView.Visibility = Visibility.Collapsed;

                // Remember
                _currentHost = host;
                // `ExitFullscreen` uses this border to find the grid the host returns to.
                _originalBorderOfCurrentHost = border;
                _fullscreenIndex = index;
                _isFullscreen = true;
            }
            catch (Exception ex)
            {
                _logger.LogError("[EnterFullscreen();] ERROR", ex);
            }
        }

        /// <summary>
        /// Clears the fullscreen flags first, then returns the remembered host to its tile grid and
        /// shows the grid again.
        /// </summary>
        private void ExitFullscreen()
        {   // Restore the grid icon when called:
            FullscreenBtn.Content = "☐";   // restore icon
            _isFullscreen = false;
            _fullscreenIndex = -1;
            // With nothing remembered, only the overlay and slot are cleared. `GridView`
            // visibility is not changed on this path.
            if (_currentHost == null || _originalBorderOfCurrentHost == null)
            {
                Overlay.Visibility = Visibility.Collapsed;
                FullscreenSlot.Content = null;
                return;
            }

            // Move the VideoView host back into the tile container
            if (_originalBorderOfCurrentHost.Child is Grid container)
            {
                // Remove from main-window slot without nulling other stuff incorrectly
                if (FullscreenSlot.Content == _currentHost)
                    FullscreenSlot.Content = null;

                // Inserting at index 0 puts the video host beneath the grid's other children,
                // which a Grid draws on top of it.
                container.Children.Insert(0, _currentHost);
            }

            Overlay.Visibility = Visibility.Collapsed;
            GridView.Visibility = Visibility.Visible;

            _currentHost = null;
            _originalBorderOfCurrentHost = null;
        }

        /// <summary>
        /// Win32 shell call that resolves a known-folder GUID to a path. It returns an HRESULT and
        /// writes an unmanaged string pointer to `ppszPath`.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("shell32.dll")]
        static extern int SHGetKnownFolderPath(
            [MarshalAs(UnmanagedType.LPStruct)] Guid rfid,
            uint dwFlags,
            IntPtr hToken,
            out IntPtr ppszPath);
    }
}
