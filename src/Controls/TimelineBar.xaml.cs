/*
 * Draws a WPF timeline strip that maps the time window from WindowBegin to WindowEnd linearly onto
 * the control's width, and turns mouse positions back into times. It draws three canvas layers:
 * grid lines with hour labels, recording spans as rounded green bars, and a playhead with a hover
 * line. Each property's change callback redraws only the layer it affects. Loaded and SizeChanged
 * redraw all layers, because every layer depends on ActualWidth and ActualHeight. A left-button
 * press or drag raises SeekRequested and writes Playhead with the snapped time under the cursor.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RenraTo.Models;

namespace RenraTo.Controls
{
    public partial class TimelineBar : UserControl
    {
        /// <summary>
        /// Both window bounds default to DateTime.MinValue, so until both are set, WindowEnd &lt;=
        /// WindowBegin and the grid and span layers draw nothing.
        /// </summary>
        public static readonly DependencyProperty WindowBeginProperty =
            DependencyProperty.Register(nameof(WindowBegin), typeof(DateTime), typeof(TimelineBar),
                new FrameworkPropertyMetadata(DateTime.MinValue, (b, _) => ((TimelineBar)b).RedrawAll()));

        public static readonly DependencyProperty WindowEndProperty =
            DependencyProperty.Register(nameof(WindowEnd), typeof(DateTime), typeof(TimelineBar),
                new FrameworkPropertyMetadata(DateTime.MinValue, (b, _) => ((TimelineBar)b).RedrawAll()));

        /// <summary>
        /// The callback runs only when a different collection is assigned; the code does not
        /// subscribe to CollectionChanged, so item edits appear only after the next redraw.
        /// </summary>
        public static readonly DependencyProperty SpansProperty =
            DependencyProperty.Register(nameof(Spans), typeof(ObservableCollection<RecordingSpan>), typeof(TimelineBar),
                new FrameworkPropertyMetadata(new ObservableCollection<RecordingSpan>(), (b, _) => ((TimelineBar)b).RedrawSpans()));

        /// <summary>
        /// Because the binding is two-way by default, the Playhead writes from the mouse handlers
        /// flow back to the bound source.
        /// </summary>
        public static readonly DependencyProperty PlayheadProperty =
            DependencyProperty.Register(nameof(Playhead), typeof(DateTime), typeof(TimelineBar),
                new FrameworkPropertyMetadata(DateTime.MinValue, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (b, _) => ((TimelineBar)b).RedrawHead()));

        public static readonly DependencyProperty ShowGridProperty =
            DependencyProperty.Register(nameof(ShowGrid), typeof(bool), typeof(TimelineBar),
                new FrameworkPropertyMetadata(true, (b, _) => ((TimelineBar)b).RedrawGrid()));

        public static readonly DependencyProperty MajorMinutesProperty =
            DependencyProperty.Register(nameof(MajorMinutes), typeof(int), typeof(TimelineBar),
                new FrameworkPropertyMetadata(60, (b, _) => ((TimelineBar)b).RedrawGrid()));

        public static readonly DependencyProperty MinorMinutesProperty =
            DependencyProperty.Register(nameof(MinorMinutes), typeof(int), typeof(TimelineBar),
                new FrameworkPropertyMetadata(10, (b, _) => ((TimelineBar)b).RedrawGrid()));

        /// <summary>
        /// SnapMinutes has no change callback; it is read only by TimeFromX on the next mouse
        /// event, and a value of 0 or less disables snapping.
        /// </summary>
        public static readonly DependencyProperty SnapMinutesProperty =
            DependencyProperty.Register(nameof(SnapMinutes), typeof(int), typeof(TimelineBar),
                new FrameworkPropertyMetadata(1));

        /// <summary>
        /// Raised before Playhead is assigned, so handlers still see the previous Playhead value.
        /// </summary>
        public event Action<DateTime>? SeekRequested;

        public DateTime WindowBegin { get => (DateTime)GetValue(WindowBeginProperty); set => SetValue(WindowBeginProperty, value); }
        public DateTime WindowEnd { get => (DateTime)GetValue(WindowEndProperty); set => SetValue(WindowEndProperty, value); }
        public ObservableCollection<RecordingSpan> Spans { get => (ObservableCollection<RecordingSpan>)GetValue(SpansProperty); set => SetValue(SpansProperty, value); }
        public DateTime Playhead { get => (DateTime)GetValue(PlayheadProperty); set => SetValue(PlayheadProperty, value); }
        public bool ShowGrid { get => (bool)GetValue(ShowGridProperty); set => SetValue(ShowGridProperty, value); }
        public int MajorMinutes { get => (int)GetValue(MajorMinutesProperty); set => SetValue(MajorMinutesProperty, value); }
        public int MinorMinutes { get => (int)GetValue(MinorMinutesProperty); set => SetValue(MinorMinutesProperty, value); }
        public int SnapMinutes { get => (int)GetValue(SnapMinutesProperty); set => SetValue(SnapMinutesProperty, value); }

        /// <summary>
        /// Recreated by every RedrawHead because HeadLayer is cleared there, and null until the
        /// first redraw.
        /// </summary>
        private System.Windows.Shapes.Rectangle? _hoverLine;
        /// <summary>
        /// True between a left-button press and its release or loss of capture; it gates seeking in
        /// OnMouseMove.
        /// </summary>
        private bool _dragging;

        public TimelineBar()
        {
            InitializeComponent();
            Loaded += (_, __) => RedrawAll();
            SizeChanged += (_, __) => RedrawAll();
            MouseMove += OnMouseMove;
            MouseLeave += (_, __) => { HoverChip.Visibility = Visibility.Collapsed; if (_hoverLine is not null) _hoverLine.Visibility = Visibility.Collapsed; };
            MouseLeftButtonDown += OnMouseLeftButtonDown;
            MouseLeftButtonUp += OnMouseLeftButtonUp;
            // A drag also ends when the capture is lost before the button comes up.
            LostMouseCapture += (_, __) => _dragging = false;
        }

        /// <summary>
        /// Maps a time to a pixel by its fraction of the window, clamped to the width: for a
        /// 10:00–12:00 window on 600 px, 10:30 gives 1800/7200 = 0.25, so x = 150; times outside
        /// the window pin to 0 or ActualWidth.
        /// </summary>
        private double XFromTime(DateTime t)
        {
            if (WindowEnd <= WindowBegin) return 0;
            var total = (WindowEnd - WindowBegin).TotalSeconds;
            var dt = (t - WindowBegin).TotalSeconds;
            var frac = dt / total;
            return Math.Max(0, Math.Min(ActualWidth, frac * ActualWidth));
        }

        private DateTime TimeFromX(double x)
        {
            if (WindowEnd <= WindowBegin) return WindowBegin;
            x = Math.Max(0, Math.Min(ActualWidth, x));
            // Math.Max(1, …) avoids dividing by zero before layout has given the control a width.
            var frac = x / Math.Max(1, ActualWidth);
            var t = WindowBegin.AddSeconds((WindowEnd - WindowBegin).TotalSeconds * frac);

            // Snapping truncates toward the earlier step: with SnapMinutes 5, 10:37:40 becomes
            // 10:35:00. The new DateTime has Kind Unspecified.
            if (SnapMinutes > 0)
            {
                var stepTicks = TimeSpan.FromMinutes(SnapMinutes).Ticks;
                var snappedTicks = (t.Ticks / stepTicks) * stepTicks;
                return new DateTime(snappedTicks);
            }
            return t;
        }

        private void RedrawAll()
        {
            RedrawGrid();
            RedrawSpans();
            RedrawHead();
        }

        private void RedrawGrid()
        {
            var gl = GridLayer;
            gl.Children.Clear();

            // With the grid off, the background rectangle is not drawn either, since it lives in
            // this layer.
            if (!ShowGrid || WindowEnd <= WindowBegin || ActualWidth <= 1) return;

            var bg = new System.Windows.Shapes.Rectangle { Width = ActualWidth, Height = ActualHeight, Fill = (Brush)new BrushConverter().ConvertFrom("#0F172A")! };
            gl.Children.Add(bg);

            var gridBrushMinor = (Brush)new BrushConverter().ConvertFrom("#22314f")!;
            var gridBrushMajor = (Brush)new BrushConverter().ConvertFrom("#2f4675")!;
            var text = (Brush)new BrushConverter().ConvertFrom("#C9D5EA")!;

            // Minor lines are added first, so the major lines added later sit above them where
            // both fall on the same x.
            if (MinorMinutes > 0)
            {
                // The loop starts at the step boundary at or before WindowBegin; that first line
                // is clamped to x 0. For example, with a begin of 10:07 and 10-minute steps, lines
                // fall at 10:00 (drawn at 0), 10:10, 10:20 and so on.
                for (var t = AlignDown(WindowBegin, TimeSpan.FromMinutes(MinorMinutes)); t <= WindowEnd; t = t.AddMinutes(MinorMinutes))
                {
                    var x = XFromTime(t);
                    var line = new System.Windows.Shapes.Rectangle { Width = 1, Height = ActualHeight, Fill = gridBrushMinor, Opacity = 0.6 };
                    gl.Children.Add(line);
                    Canvas.SetLeft(line, x);
                }
            }

            if (MajorMinutes > 0)
            {
                for (var t = AlignDown(WindowBegin, TimeSpan.FromMinutes(MajorMinutes)); t <= WindowEnd; t = t.AddMinutes(MajorMinutes))
                {
                    var x = XFromTime(t);
                    var line = new System.Windows.Shapes.Rectangle { Width = 1, Height = ActualHeight, Fill = gridBrushMajor, Opacity = 0.9 };
                    gl.Children.Add(line);
                    Canvas.SetLeft(line, x);

                    var label = new TextBlock { Text = t.ToString("HH:mm"), Foreground = text, FontSize = 10, Margin = new Thickness(3, 2, 0, 0) };
                    gl.Children.Add(label);
                    Canvas.SetLeft(label, x);
                }
            }
        }

        /// <summary>
        /// Integer tick division rounds down to a multiple of the step counted from
        /// DateTime.MinValue. Steps that divide a day, such as 60 minutes, land on clock
        /// boundaries; others, such as 7 minutes, align to year 1, not to midnight.
        /// </summary>
        private static DateTime AlignDown(DateTime t, TimeSpan step)
        {
            var ticks = t.Ticks / step.Ticks * step.Ticks;
            return new DateTime(ticks);
        }

        private void RedrawSpans()
        {
            var sl = SpanLayer;
            sl.Children.Clear();
            if (Spans is null || WindowEnd <= WindowBegin) return;

            var brush = (Brush)new BrushConverter().ConvertFrom("#3CB371")!;
            foreach (var s in Spans)
            {
                var x1 = XFromTime(s.Start);
                var x2 = XFromTime(s.End);
                // Spans wholly outside the window clamp both ends to the same edge and are skipped
                // here, as are spans whose End is not after Start.
                if (x2 <= x1) continue;
                // The bar is inset 4 px top and bottom: height minus 8, top 4.
                var rect = new System.Windows.Shapes.Rectangle
                {
                    Width = Math.Max(1, x2 - x1),
                    Height = ActualHeight - 8,
                    Fill = brush,
                    RadiusX = 4,
                    RadiusY = 4,
                    Opacity = 0.85
                };
                sl.Children.Add(rect);
                Canvas.SetLeft(rect, x1);
                Canvas.SetTop(rect, 4);
            }
        }

        private void RedrawHead()
        {
            var hl = HeadLayer;
            hl.Children.Clear();

            // DateTime.MinValue serves as "no playhead", so no red line is drawn until Playhead is
            // set.
            if (Playhead > DateTime.MinValue)
            {
                var x = XFromTime(Playhead);
                var line = new System.Windows.Shapes.Rectangle
                {
                    Width = 2, Height = ActualHeight,
                    Fill = Brushes.IndianRed
                };
                hl.Children.Add(line);
                Canvas.SetLeft(line, x);
            }

            // The hover line is rebuilt collapsed even while the cursor is over the control; it
            // reappears on the next mouse move.
            _hoverLine = new System.Windows.Shapes.Rectangle
            {
                Width = 1, Height = ActualHeight,
                Fill = (Brush)new BrushConverter().ConvertFrom("#9CC4FF")!,
                Opacity = 0.9,
                Visibility = Visibility.Collapsed
            };
            hl.Children.Add(_hoverLine);
        }

        private void OnMouseMove(object? sender, MouseEventArgs e)
        {
            var p = e.GetPosition(this);
            var t = TimeFromX(p.X);
            HoverText.Text = t.ToString("HH:mm:ss");
            HoverChip.Visibility = Visibility.Visible;

            // Keeps the chip 8 px right of the cursor, clamped within a 2 px margin on both sides,
            // using the chip's width from its last layout.
            var chipX = Math.Max(2, Math.Min(ActualWidth - HoverChip.ActualWidth - 2, p.X + 8));
            var chipY = 2;

            Canvas.SetLeft(HoverChip, chipX);
            Canvas.SetTop(HoverChip, chipY);
            if (_hoverLine is not null)
            {
                _hoverLine.Visibility = Visibility.Visible;
                // Clamping to ActualWidth - 1 keeps the 1 px line inside the control.
                Canvas.SetLeft(_hoverLine, Math.Max(0, Math.Min(ActualWidth - 1, p.X)));
            }

            // Each move during a drag seeks again with the snapped time.
            if (_dragging)
            {
                SeekRequested?.Invoke(t);
                Playhead = t;
            }
        }

        private void OnMouseLeftButtonDown(object? sender, MouseButtonEventArgs e)
        {
            // Capture keeps move and up events arriving when the pointer leaves the control, so a
            // drag past either edge seeks to the clamped window bound.
            CaptureMouse();
            _dragging = true;
            var t = TimeFromX(e.GetPosition(this).X);
            SeekRequested?.Invoke(t);
            Playhead = t;
        }

        private void OnMouseLeftButtonUp(object? sender, MouseButtonEventArgs e)
        {
            // ReleaseMouseCapture also raises LostMouseCapture, whose handler clears _dragging
            // again; both paths leave the flag false.
            _dragging = false;
            ReleaseMouseCapture();
        }
    }
}
