/*
 * Hosts four timeline bars and an overlay canvas that draws a global cursor and a hover cursor
 * across all rows. Each bar's own seek, and a click on the overlay, become SeekRequested events
 * tagged with a row index 0–3. In sync mode an overlay click instead moves every playhead and
 * raises SyncSeekRequested. The IP and channel for each row are stored in label text, hidden text
 * fields and the bar's Tag by SetRowInfo, then read back by GetRowMeta and GetRowMetaObj. All
 * time-to-pixel math reads Bar1's window, which SetWindow keeps equal across the four bars.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfBrush = System.Windows.Media.Brush;
using WpfColor = System.Windows.Media.Color;
using WpfPoint = System.Windows.Point;

namespace RenraTo.Controls
{
    public partial class FourTrackTimeline : UserControl
    {
        // state cursor
        private DateTime _globalCursorTime = DateTime.MinValue;
        /// <summary>
        /// Each bar's seek is forwarded with its fixed row index, and the window starts as today's
        /// full day.
        /// </summary>
        public FourTrackTimeline()
        {
            InitializeComponent();

            // ====== Sinkronisasi Seek dengan Control Bar ======
            Bar1.SeekRequested += (t) => SeekRequested?.Invoke(0, t);
            Bar2.SeekRequested += (t) => SeekRequested?.Invoke(1, t);
            Bar3.SeekRequested += (t) => SeekRequested?.Invoke(2, t);
            Bar4.SeekRequested += (t) => SeekRequested?.Invoke(3, t);
            SetDayTimeFrame();

            // Inisialisasi cursor-global
            Loaded += (_, __) => UpdateGlobalCursor();
            // UpdateGlobalCursor does nothing until the control is loaded and the canvas has a
            // width, so it is rerun on Loaded and on resize; until SetGlobalCursor is called the
            // time is DateTime.MinValue, which clamps to the window start and puts the line at the
            // left edge.
            GlobalCursorCanvas.SizeChanged += (_, __) => UpdateGlobalCursor();
        }
        // Event yang dipanggil saat user klik timeline (minta seek ke player index 'idx')
        public event Action<int, DateTime> SeekRequested;
        /// <summary>
        /// Carries only the time; SeekAllRows raises it after every playhead has been set.
        /// </summary>
        public event Action<DateTime> SyncSeekRequested; // hanya untuk sync

        /// <summary>
        /// Set window timeline dari awal hari sampai akhir hari (1 detik sebelum hari berikutnya).
        /// </summary>
        private void SetDayTimeFrame()
        {
            var today = DateTime.Today; // awal hari ini (00:00:00)
            var tampil = today;
            // The window ends one second before midnight, so a full day spans 86399 seconds.
            var tampilEnd = today.AddDays(1).AddSeconds(-1); // akhir hari ini (23:59:59)
            SetWindow(tampil, tampilEnd);
        }

        public void SeekAllRows(DateTime t)
        {
            // Semua bar diposisikan playhead ke waktu yang sama
            SetAllPlayheads(t);
            // Raised after the playheads move, so handlers see every bar already at t.
            SyncSeekRequested?.Invoke(t); // jika ada yang perlu mengirim sinyal sync di luar
        }

        /// <summary>Atur window waktu semua baris (Begin/End).</summary>
        // Set window semua bar timeline
        public void SetWindow(DateTime begin, DateTime end)
        {
            // The cursor and click handlers read only Bar1's window, so they rely on all four bars
            // sharing the same Begin and End.
            Bar1.WindowBegin = Bar2.WindowBegin = Bar3.WindowBegin = Bar4.WindowBegin = begin;
            Bar1.WindowEnd = Bar2.WindowEnd = Bar3.WindowEnd = Bar4.WindowEnd = end;
        }

        public void SetHiddenSearchRange(DateTime start, DateTime end)
        {
            // Stored in a fixed text format so GetHiddenSearchRange can parse it back; anything
            // below whole seconds is dropped.
            HiddenSearchStart.Text = start.ToString("yyyy-MM-dd HH:mm:ss");
            HiddenSearchEnd.Text = end.ToString("yyyy-MM-dd HH:mm:ss");
        }

        public (DateTime start, DateTime end)? GetHiddenSearchRange()
        {
            // Returns null if either field fails to parse, such as empty text before
            // SetHiddenSearchRange has run.
            if (DateTime.TryParse(HiddenSearchStart.Text, out var s) && DateTime.TryParse(HiddenSearchEnd.Text, out var e))
                return (s, e);
            return null;
        }

        // Set IP & channel pada label per row
        public void SetRowInfo(int idx, string ip, int channel, DateTime time, bool showChannel = true)
        {
            // With channel 2 and showChannel true, the label gets the IP followed by " •2", and
            // row 0 then prefixes "1-"; the hidden fields and Tag always get the channel, whatever
            // showChannel is.
            string labelText = showChannel ? $"{ip} •{channel}" : $"{ip}";

            // An idx outside 0–3 matches no case and changes nothing; SetPlayhead and
            // SetRecordingSegments behave the same way.
            switch (idx)
            {
                case 0:
                    Row1IpLabel.Text = "1-" + labelText;
                    Row1IpHidden.Text = ip;
                    Row1ChHidden.Text = channel.ToString();
                    Bar1.Tag = new RowMeta(ip, channel);
                    break;
                case 1:
                    Row2IpLabel.Text = "2-" + labelText;
                    Row2IpHidden.Text = ip;
                    Row2ChHidden.Text = channel.ToString();
                    Bar2.Tag = new RowMeta(ip, channel);
                    break;
                case 2:
                    Row3IpLabel.Text = "3-" + labelText;
                    Row3IpHidden.Text = ip;
                    Row3ChHidden.Text = channel.ToString();
                    Bar3.Tag = new RowMeta(ip, channel);
                    break;
                case 3:
                    Row4IpLabel.Text = "4-" + labelText;
                    Row4IpHidden.Text = ip;
                    Row4ChHidden.Text = channel.ToString();
                    Bar4.Tag = new RowMeta(ip, channel);
                    break;
            }
        }


        // Update posisi playhead per index
        public void SetPlayhead(int idx, DateTime t)
        {
            switch (idx)
            {
                case 0: Bar1.Playhead = t; break;
                case 1: Bar2.Playhead = t; break;
                case 2: Bar3.Playhead = t; break;
                case 3: Bar4.Playhead = t; break;
            }
        }

        // Update posisi playhead semua row
        public void SetAllPlayheads(DateTime t)
        {
            Bar1.Playhead = t;
            Bar2.Playhead = t;
            Bar3.Playhead = t;
            Bar4.Playhead = t;
        }

        /// <summary>
        /// Set posisi global cursor (garis + label di atas) berdasarkan waktu.
        /// </summary>
        public void SetGlobalCursor(DateTime t)
        {
            // The time is stored even before load, so a later Loaded or resize can draw it.
            _globalCursorTime = t;
            UpdateGlobalCursor();
        }

        /// <summary>
        /// Only collapses; the next SetGlobalCursor or canvas resize makes the line and label
        /// visible again.
        /// </summary>
        public void HideGlobalCursor()
        {
            if (GlobalCursorLine != null)
                GlobalCursorLine.Visibility = Visibility.Collapsed;
            if (GlobalCursorLabel != null)
                GlobalCursorLabel.Visibility = Visibility.Collapsed;
        }

        private void UpdateGlobalCursor()
        {
            if (GlobalCursorCanvas == null || !IsLoaded) return;

            var width = GlobalCursorCanvas.ActualWidth;
            if (width <= 0) return;

            var begin = Bar1.WindowBegin;
            var end = Bar1.WindowEnd;
            var windowSpan = end - begin;
            // A zero or negative window would make the division below meaningless, so drawing is
            // skipped.
            if (windowSpan.TotalSeconds <= 0) return;

            // hitung posisi X dari fraksi waktu di dalam window
            var tClamped = _globalCursorTime;
            // Times outside the window are pinned to the nearest edge.
            if (tClamped < begin) tClamped = begin;
            if (tClamped > end) tClamped = end;

            // Example: in a 00:00:00–23:59:59 window, 12:00:00 gives 43200/86399 ≈ 0.5, so on an
            // 800-pixel canvas x ≈ 400.
            double fraction = (tClamped - begin).TotalSeconds / windowSpan.TotalSeconds;
            var x = fraction * width;

            // Garis vertikal
            Canvas.SetLeft(GlobalCursorLine, x);
            GlobalCursorLine.Y2 = GlobalCursorCanvas.ActualHeight;
            GlobalCursorLine.Visibility = Visibility.Visible;

            // Label waktu di atas garis
            GlobalCursorTimeText.Text = _globalCursorTime.ToString("HH:mm:ss");
            // Keeps the label inside the canvas, assuming it is about 70 px wide: x = 790 on an
            // 800-pixel canvas gives min(730, 792) = 730.
            Canvas.SetLeft(GlobalCursorLabel, Math.Max(0, Math.Min(width - 70, x + 2)));
            Canvas.SetTop(GlobalCursorLabel, 2);
            GlobalCursorLabel.Visibility = Visibility.Visible;
        }

        // -------- Record segments --------
        public void SetRecordingSegments(int idx, List<TimelineBarFour.TimelineSeg> segments)
        {
            switch (idx)
            {
                case 0: Bar1.SetRecordingSegments(segments); break;
                case 1: Bar2.SetRecordingSegments(segments); break;
                case 2: Bar3.SetRecordingSegments(segments); break;
                case 3: Bar4.SetRecordingSegments(segments); break;
            }
        }

        // Ambil IP/Ch hidden per index: (ip, ch)
        public (string ip, int ch)? GetRowMeta(int idx)
        {
            // If the hidden channel text fails to parse, for example while it is still empty
            // before SetRowInfo, the result is null instead of an exception.
            try
            {
                switch (idx)
                {
                    case 0: return (Row1IpHidden.Text, int.Parse(Row1ChHidden.Text));
                    case 1: return (Row2IpHidden.Text, int.Parse(Row2ChHidden.Text));
                    case 2: return (Row3IpHidden.Text, int.Parse(Row3ChHidden.Text));
                    case 3: return (Row4IpHidden.Text, int.Parse(Row4ChHidden.Text));
                    default: return null;
                }
            }
            catch { return null; }
        }

        public RowMeta GetRowMetaObj(int idx)
        {
            // Reads the Tag that SetRowInfo sets; this is null for rows never set and for any
            // other index.
            return idx switch
            {
                0 => Bar1.Tag as RowMeta,
                1 => Bar2.Tag as RowMeta,
                2 => Bar3.Tag as RowMeta,
                3 => Bar4.Tag as RowMeta,
                _ => null,
            };
        }

        // ==== GLOBAL CURSOR MOUSE HANDLERS ====
        private void GlobalCursorCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (GlobalCursorCanvas == null) return;

            var pos = e.GetPosition(GlobalCursorCanvas);
            double x = pos.X;

            var width = GlobalCursorCanvas.ActualWidth;
            if (width <= 0) return;

            var begin = Bar1.WindowBegin;
            var end = Bar1.WindowEnd;
            var windowSpan = end - begin;
            if (windowSpan.TotalSeconds <= 0) return;

            // Example: x = 200 on an 800-pixel canvas over a full-day window gives fraction 0.25,
            // which is 21599.75 s, shown as 05:59:59.
            double fraction = x / width;
            var t = begin + TimeSpan.FromTicks((long)(windowSpan.Ticks * fraction));

            // Garis hover
            Canvas.SetLeft(HoverCursorLine, x);
            HoverCursorLine.Y2 = GlobalCursorCanvas.ActualHeight;
            HoverCursorLine.Visibility = Visibility.Visible;

            // Label waktu hover
            HoverCursorTimeText.Text = t.ToString("HH:mm:ss");
            Canvas.SetLeft(HoverCursorLabel, Math.Max(0, Math.Min(width - 70, x + 2)));
            // Placed near the bottom while the global cursor label sits at the top, so both stay
            // readable at the same x.
            Canvas.SetTop(HoverCursorLabel, GlobalCursorCanvas.ActualHeight - 20);
            HoverCursorLabel.Visibility = Visibility.Visible;
        }

        private void GlobalCursorCanvas_MouseEnter(object sender, MouseEventArgs e)
        {
            if (HoverCursorLine != null) HoverCursorLine.Visibility = Visibility.Visible;
            if (HoverCursorLabel != null) HoverCursorLabel.Visibility = Visibility.Visible;
        }

        private void GlobalCursorCanvas_MouseLeave(object sender, MouseEventArgs e)
        {
            if (HoverCursorLine != null) HoverCursorLine.Visibility = Visibility.Collapsed;
            if (HoverCursorLabel != null) HoverCursorLabel.Visibility = Visibility.Collapsed;
        }

        private void GlobalCursorCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (GlobalCursorCanvas == null) return;

            var pos = e.GetPosition(GlobalCursorCanvas);
            var x = pos.X;
            var y = pos.Y;

            var width = GlobalCursorCanvas.ActualWidth;
            var height = GlobalCursorCanvas.ActualHeight;
            if (width <= 0 || height <= 0) return;

            var begin = Bar1.WindowBegin;
            var end = Bar1.WindowEnd;
            var windowSpan = end - begin;
            if (windowSpan.TotalSeconds <= 0) return;

            // Hitung waktu berdasarkan posisi proporsional pada X (fraction langsung berdasarkan ticks)
            double fraction = x / width;
            // Clamped so a click on or past an edge maps to the window's first or last moment.
            if (fraction < 0) fraction = 0;
            if (fraction > 1) fraction = 1;
            var t = begin + TimeSpan.FromTicks((long)(windowSpan.Ticks * fraction));

            // --- Pastikan hanya player yang ada file/recording di posisi waktu itu yang bisa di-seek ---
            bool hasRec1 = Bar1.HasRecordingAt(t);
            bool hasRec2 = Bar2.HasRecordingAt(t);
            bool hasRec3 = Bar3.HasRecordingAt(t);
            bool hasRec4 = Bar4.HasRecordingAt(t);

            // If no row has a recording at t, the click is ignored entirely, even in sync mode.
            if (!(hasRec1 || hasRec2 || hasRec3 || hasRec4))
                return; // Tidak ada file pada waktu ini di semua player

            // SYNC PLAY: SEMUA player diposisikan ke waktu ini
            var main = Application.Current.MainWindow as MainWindow;
            // The sync flag is read from the main window's checkbox at click time; if the main
            // window isn't a MainWindow or the checkbox is null, normal mode applies.
            bool syncMode = main != null && (main.SyncPlayCheckBox?.IsChecked ?? false);

            if (syncMode)
            {
                // In sync mode every row is moved, including rows with no recording at t, and
                // SeekRequested is not raised.
                SeekAllRows(t);
                return;
            }

            // Normal mode hanya bar yang diklik
            double rowHeight = height / 4.0;
            // Example: a 200-pixel-high canvas gives 50-pixel rows, so y = 130 selects row 2
            // (Bar3); clamping keeps y at the bottom edge on row 3.
            int rowIndex = (int)(y / rowHeight);
            if (rowIndex < 0) rowIndex = 0;
            if (rowIndex > 3) rowIndex = 3;

            TimelineBarFour bar = rowIndex switch
            {
                0 => Bar1,
                1 => Bar2,
                2 => Bar3,
                3 => Bar4,
                _ => null,
            };
            if (bar == null) return;
            // In normal mode the clicked row must itself have a recording at t and a non-blank
            // hidden IP; otherwise the click does nothing.
            if (!bar.HasRecordingAt(t)) return;

            var meta = GetRowMeta(rowIndex);
            if (meta == null || string.IsNullOrWhiteSpace(meta.Value.ip)) return;

            // The local playhead moves before listeners are told to seek that row's player.
            SetPlayhead(rowIndex, t);
            SeekRequested?.Invoke(rowIndex, t);
        }
    }
}
