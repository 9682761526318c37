/*
 * Draws a horizontal timeline for a time window: recording segments become coloured rectangles on
 * TrackCanvas, and the playhead is a line plus an HH:mm:ss label on Overlay. The WindowBegin,
 * WindowEnd and Playhead setters and SetRecordingSegments redraw immediately, but drawing only
 * happens once the control is loaded and has a width, so Loaded and SizeChanged handlers catch up.
 * A left click on Overlay is turned into a time and ignored unless a segment with a TagBrush tag
 * covers it. Then the visual tree is searched upward: inside a FourTrackTimeline the click seeks
 * all rows or only this row, depending on the main window's SyncPlayCheckBox; otherwise it raises
 * SeekRequested and moves this control's own playhead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Input;
using System.Windows.Controls.Primitives;

namespace RenraTo.Controls
{
    public partial class TimelineBarFour : UserControl
    {
        /// <summary>
        /// Visible time range; x positions on both canvases are proportional to the time between
        /// these two values.
        /// </summary>
        private DateTime _windowBegin;
        private DateTime _windowEnd;
        private DateTime _playhead;
        private DateTime _recordBegin;
        private DateTime _recordEnd;

        public TimelineBarFour()
        {
            InitializeComponent();

            // The default window covers today from 00:00:00 to 23:59:59, one second short of
            // midnight.
            _windowBegin = DateTime.Today;
            _windowEnd = DateTime.Today.AddDays(1).AddSeconds(-1);
            _recordBegin = _windowBegin;
            _recordEnd = _windowBegin;

            // Both draw methods return early before Loaded, so the first drawing of each visual
            // happens here.
            Loaded += (_, __) =>
            {
                UpdateRecordingVisual();
                UpdatePlayheadVisual();
            };

            // Resize-Neuzeichnung
            TrackCanvas.SizeChanged += (_, __) => UpdateRecordingVisual();
            // Each canvas redraws only the visual that depends on its own width.
            Overlay.SizeChanged += (_, __) => UpdatePlayheadVisual();
        }

        /// <summary>
        /// Raised with the clicked time outside a FourTrackTimeline, or inside one when only this
        /// row is seeked; not raised when sync play seeks all rows.
        /// </summary>
        public event Action<DateTime>? SeekRequested;


        /* ============================================================
         * Colors
         * ============================================================ */

        private static readonly Dictionary<char, SolidColorBrush> TagBrush =
        new()
        {
            ['R'] = new SolidColorBrush(Color.FromArgb(96, 22, 163, 73)),   // green
            ['M'] = new SolidColorBrush(Color.FromArgb(96, 251, 146, 22)),   // orange
            ['A'] = new SolidColorBrush(Color.FromArgb(96, 139, 92, 255)),   // violet

            ['H'] = new SolidColorBrush(Color.FromArgb(96, 59, 130, 246)),   // blue
            ['K'] = new SolidColorBrush(Color.FromArgb(96, 229, 222, 17)),   // yellow
            ['V'] = new SolidColorBrush(Color.FromArgb(96, 239, 68, 68)),   // red
            ['P'] = new SolidColorBrush(Color.FromArgb(96, 6, 182, 212)),   // teal

            ['I'] = new SolidColorBrush(Color.FromArgb(96, 244, 63, 94)),   // rose
            ['S'] = new SolidColorBrush(Color.FromArgb(96, 107, 114, 128)),   // slate-gray
            ['U'] = new SolidColorBrush(Color.FromArgb(96, 236, 72, 153)),   // pink

            ['F'] = new SolidColorBrush(Color.FromArgb(96, 167, 243, 208)),   // mint green
            ['G'] = new SolidColorBrush(Color.FromArgb(96, 99, 70, 245))    // indigo
        };

        /// <summary>
        /// Fallback fill for tags missing from TagBrush; such segments are still drawn, but clicks
        /// on them and HasRecordingAt treat them as no recording.
        /// </summary>
        private static readonly SolidColorBrush DefaultBrush =
            new(Color.FromArgb(96, 156, 163, 175));   // neutral gray

        // Aufnahmen als Segmente mit Tag
        public record TimelineSeg(DateTime Begin, DateTime End, char Tag);

        /// <summary>
        /// Replaced as a whole by SetRecordingSegments; each segment is drawn and hit-tested on its
        /// own, so order does not matter.
        /// </summary>
        private List<TimelineSeg> _segments = new();

        // --- Properties ---

        public DateTime WindowBegin
        {
            get => _windowBegin;
            set
            {
                // If the window becomes empty or inverted, the draw methods fall back to a 24-hour
                // span.
                _windowBegin = value;
                UpdateRecordingVisual();
                UpdatePlayheadVisual();
            }
        }

        /// <summary>
        /// Both ends are inclusive, and a segment counts only if its upper-cased tag is a TagBrush
        /// key, so tag 'r' counts but 'X' does not.
        /// </summary>
        public bool HasRecordingAt(DateTime t)
        {
            foreach (var s in _segments)
            {
                if (t >= s.Begin && t <= s.End)
                {
                    if (TagBrush.ContainsKey(char.ToUpperInvariant(s.Tag)))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True when at least one segment has a coloured tag, whether or not it lies inside the
        /// current window.
        /// </summary>
        public bool HasAnyRecording()
        {
            foreach (var s in _segments)
            {
                var k = char.ToUpperInvariant(s.Tag);
                if (TagBrush.ContainsKey(k)) return true;
            }
            return false;
        }

        public DateTime WindowEnd
        {
            get => _windowEnd;
            set
            {
                _windowEnd = value;
                UpdateRecordingVisual();
                UpdatePlayheadVisual();
            }
        }

        public DateTime Playhead
        {
            get => _playhead;
            set
            {
                _playhead = value;
                // Only the playhead visual depends on this value, so the segments are not redrawn.
                UpdatePlayheadVisual();
            }
        }

        public void SetRecordingWindow(DateTime begin, DateTime end)
        {
            _recordBegin = begin;
            _recordEnd = end;
            UpdateRecordingVisual();
        }

        /// <summary>
        /// Maps an Overlay x coordinate to a time, clamped to the control width. Example: window
        /// 08:00–10:00, width 200, x 50 gives frac 0.25 and 08:30.
        /// </summary>
        private DateTime TimeFromX(double x)
        {
            var w = Overlay.ActualWidth;
            // Before layout the width is zero, so the window start is returned instead of dividing
            // by zero.
            if (w <= 0) return _windowBegin;
            if (x < 0) x = 0;
            if (x > w) x = w;

            double frac = x / w;
            var span = _windowEnd - _windowBegin;
            // An empty or inverted window is treated as 24 hours long, matching the draw methods.
            if (span.Ticks <= 0) span = TimeSpan.FromHours(24);

            // Interpolation is done in ticks; the cast truncates toward zero.
            var t = TimeSpan.FromTicks((long)(span.Ticks * frac));
            return _windowBegin + t;
        }

        // Segmente mit Tag setzen
        public void SetRecordingSegments(IEnumerable<TimelineSeg>? segments)
        {
            // The input is copied into a new list, and null clears all segments.
            _segments = segments?.ToList() ?? new();
            UpdateRecordingVisual();
        }
        private void UpdateRecordingVisual()
        {
            // Before loading, ActualWidth is not meaningful yet; the Loaded handler performs the
            // first draw.
            if (!IsLoaded) return;

            double width = TrackCanvas.ActualWidth;
            if (width <= 0) return;

            // Clearing removes every child, so anything else placed on TrackCanvas would be lost
            // on each redraw.
            TrackCanvas.Children.Clear();

            var span = _windowEnd - _windowBegin;
            // A zero or negative span falls back to 24 hours, so the divisor below stays positive.
            if (span.TotalSeconds <= 0) span = TimeSpan.FromHours(24);
            double seconds = span.TotalSeconds;

            foreach (var s in _segments)
            {
                // Segments are clipped to the window and skipped when nothing remains, for example
                // a 06:00–07:00 segment in a window starting at 08:00.
                var segStart = s.Begin < _windowBegin ? _windowBegin : s.Begin;
                var segEnd = s.End > _windowEnd ? _windowEnd : s.End;
                if (segEnd <= segStart) continue;

                double offA = (segStart - _windowBegin).TotalSeconds;
                double offB = (segEnd - _windowBegin).TotalSeconds;

                // Example: window 00:00–24:00 (86400 s), width 864, clipped segment 06:00–12:00
                // gives x1 216 and x2 432.
                double x1 = (offA / seconds) * width;
                double x2 = (offB / seconds) * width;

                // The height is read at draw time; a height change of TrackCanvas also raises
                // SizeChanged and redraws.
                var rect = new Rectangle
                {
                    Fill = TagBrush.TryGetValue(char.ToUpperInvariant(s.Tag), out var b)
                           ? b : DefaultBrush,
                    Height = TrackCanvas.ActualHeight
                };


                // At least one pixel wide, so very short recordings stay visible.
                rect.Width = Math.Max(1, x2 - x1);
                Canvas.SetLeft(rect, x1);
                TrackCanvas.Children.Add(rect);
            }
        }


        private void Overlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The position is taken relative to Overlay, the same element whose width TimeFromX
            // and IsValidRecordingAtPosition divide by.
            var pos = e.GetPosition(Overlay);
            double x = pos.X;

            var w = Overlay.ActualWidth;
            if (w <= 0) return;

            // Prüfen, ob es an dieser Position eine Aufnahme gibt
            if (!IsValidRecordingAtPosition(x))
            {
                System.Diagnostics.Debug.WriteLine($"[TimelineBar] Klick bei x={x:0.0} - keine Aufnahme, ignoriere");
                return;
            }

            // Playhead-Position berechnen
            var t = TimeFromX(x);
            System.Diagnostics.Debug.WriteLine($"[TimelineBar] Klick bei x={x:0.0} -> Zeit {t:HH:mm:ss}");

            // Prüfen, ob wir in einem FourTrackTimeline sind und Sync Play aktiv ist
            // Parent-Hierarchie aufwärts durchsuchen, um das FourTrackTimeline zu finden
            DependencyObject? parent = this;
            FourTrackTimeline? ftt = null;
            // Stays -1 if a FourTrackTimeline is found but none of Bar1 to Bar4 is this control.
            int rowIndex = -1;
            
            // Climbs one parent per pass until a FourTrackTimeline is found or GetParent returns
            // null at the root.
            while (parent != null)
            {
                parent = VisualTreeHelper.GetParent(parent);
                if (parent is FourTrackTimeline foundFtt)
                {
                    ftt = foundFtt;
                    // Prüfen, welche Bar wir sind
                    if (foundFtt.Bar1 == this) rowIndex = 0;
                    else if (foundFtt.Bar2 == this) rowIndex = 1;
                    else if (foundFtt.Bar3 == this) rowIndex = 2;
                    else if (foundFtt.Bar4 == this) rowIndex = 3;
                    break;
                }
            }

            if (ftt != null)
            {
                // In FourTrackTimeline: Prüfen ob Sync Play aktiv ist
                var main = Application.Current.MainWindow as MainWindow;
                // Sync play counts as on only when the checkbox is explicitly checked; a missing
                // main window, a missing box or an indeterminate state count as off.
                bool syncPlayActive = main?.SyncPlayCheckBox?.IsChecked == true;
                
                System.Diagnostics.Debug.WriteLine($"[TimelineBar] In FourTrackTimeline, SyncPlay aktiv={syncPlayActive}");
                
                if (syncPlayActive)
                {
                    // Sync Play aktiv: Setze Playhead für ALLE Reihen mit Aufnahmen
                    System.Diagnostics.Debug.WriteLine($"[TimelineBar] Setze Playhead für alle Reihen (Sync Play)");
                    // SeekAllRows covers every row, so SeekRequested is not raised on this path.
                    ftt.SeekAllRows(t);
                }
                else
                {
                    // Sync Play nicht aktiv: Setze Playhead nur für diese Reihe
                    if (rowIndex >= 0)
                    {
                        System.Diagnostics.Debug.WriteLine($"[TimelineBar] Setze Playhead für Reihe {rowIndex} (ohne Sync Play)");
                        // With rowIndex -1 nothing happens at all, not even the event.
                        ftt.SetPlayhead(rowIndex, t);
                        // Event für externe Listener auslösen
                        SeekRequested?.Invoke(t);
                    }
                }
            }
            else
            {
                // In normaler TimelineBar (nicht FourTrack): Event auslösen
                System.Diagnostics.Debug.WriteLine($"[TimelineBar] Normale TimelineBar - löse SeekRequested aus");
                // Listeners run before Playhead is updated, so they still read the previous
                // playhead.
                SeekRequested?.Invoke(t);
                Playhead = t;
            }
        }

        /// <summary>
        /// Prüft, ob an der angegebenen X-Position eine Aufnahme ist
        /// </summary>
        private bool IsValidRecordingAtPosition(double x)
        {
            // Returns false before layout or for an empty or inverted window, where TimeFromX
            // would instead fall back.
            var w = Overlay.ActualWidth;
            if (w <= 0) return false;

            var span = _windowEnd - _windowBegin;
            if (span.TotalSeconds <= 0) return false;

            double frac = x / w;
            // Same tick interpolation as TimeFromX, but x is not clamped here, so a click outside
            // 0..w maps to a time outside the window.
            var t = TimeSpan.FromTicks((long)(span.Ticks * frac));
            var clickTime = _windowBegin + t;

            // Prüfe, ob der Klickpunkt in einem der Recording-Segmente liegt
            foreach (var s in _segments)
            {
                if (clickTime >= s.Begin && clickTime <= s.End)
                {
                    // Nur Tags mit eigener Farbe sind gültige Aufnahmen
                    var tag = char.ToUpperInvariant(s.Tag);
                    if (TagBrush.ContainsKey(tag))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Findet das übergeordnete Element vom Typ T
        /// </summary>
        private T? FindVisualParent<T>(DependencyObject child) where T : DependencyObject
        {
            // Recursive walk up the visual tree; returns null when the root is reached without a
            // match.
            var parent = VisualTreeHelper.GetParent(child);
            if (parent == null) return null;

            if (parent is T typedParent)
                return typedParent;

            return FindVisualParent<T>(parent);
        }
        private void UpdatePlayheadVisual()
        {
            if (!IsLoaded) return;

            double width = Overlay.ActualWidth;
            if (width <= 0) return;

            var span = _windowEnd - _windowBegin;
            if (span.TotalSeconds <= 0) span = TimeSpan.FromHours(24);
            double seconds = span.TotalSeconds;

            // A playhead outside the window is clamped to the nearest edge, so the line sits at 0
            // or at full width.
            double deltaSec = (_playhead - _windowBegin).TotalSeconds;
            if (deltaSec < 0) deltaSec = 0;
            if (deltaSec > seconds) deltaSec = seconds;

            double x = (deltaSec / seconds) * width;

            Canvas.SetLeft(PlayheadLine, x);
            PlayheadLine.Visibility = Visibility.Visible;

            // The label shows only the time of day; the date is not shown.
            PlayheadLabel.Text = _playhead.ToString("HH:mm:ss");

            // Label leicht neben die Linie setzen, am Rand klemmen
            double labelX = x + 2;
            // Keeps 60 pixels for the label at the right edge, e.g. width 400 and x 380 give
            // labelX 340; the lower clamp covers widths under 60.
            if (labelX > width - 60) labelX = width - 60;
            if (labelX < 0) labelX = 0;

            Canvas.SetLeft(PlayheadLabel, labelX);
            PlayheadLabel.Visibility = Visibility.Visible;
        }
    }
}
