/*
 * Builds the WPF downloads popup and holds the state objects whose methods act as event handlers
 * for the main window's download rows, video tiles and device sidebar. The popup mirrors
 * DownloadManager.Downloads. Its rows and footer subscribe to the collection's CollectionChanged
 * event and to each entry's PropertyChanged event, and they redraw through Dispatcher.InvokeAsync
 * so that updates can be requested from any thread. VideoSlotState turns WinForms mouse events on
 * a tile's panel or video view into one drag record shared on the owning window (_dragSourceIndex,
 * _dragStartPoint, _isTileDragging). It sends activation, stop and move calls back to the WPF
 * dispatcher. DeviceSidebarState keeps a device's master checkbox, its channel checkboxes and the
 * "n/m selected" text in step, using a suppress flag so the two kinds of checkbox do not
 * re-trigger each other.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RenraTo.Models;
using MessageBox = System.Windows.MessageBox;
using CheckBox = System.Windows.Controls.CheckBox;

namespace RenraTo;

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : Window
{
    // ─────────────────────────────────────────────────────────────
    // Downloads footer — bottom bar summarising downloads
    // ─────────────────────────────────────────────────────────────
    private sealed partial class DownloadsFooterState
    {
        /// <summary>
        /// Shows the total, active and done counts. Only RefreshFooter writes it.
        /// </summary>
        public global::System.Windows.Controls.TextBlock footerLeft;
        /// <summary>
        /// Holds the footer row. It is collapsed while the download collection is empty.
        /// </summary>
        public global::System.Windows.Controls.Border footerBorder;
        /// <summary>
        /// One handler, created lazily and shared by every entry's PropertyChanged subscription, so
        /// BuildDownloadPopup and OnDownloadsAdded attach the same delegate instance.
        /// </summary>
        public global::System.ComponentModel.PropertyChangedEventHandler entryChangedHandler;
        /// <summary>
        /// Recounts the whole collection each time instead of tracking deltas, so any change event,
        /// whatever it carries, gives correct totals. The work is queued on the application
        /// dispatcher, so callers on other threads are fine. Example: three entries, one active and
        /// two done, give "3 total • 1 active • 2 done". An entry with both IsActive and IsDone
        /// false counts only toward the total, so the three numbers need not add up.
        /// </summary>
        internal void RefreshFooter()
        {
            global::System.Windows.Application.Current.Dispatcher.InvokeAsync(delegate ()
            {
                int total = DownloadManager.Downloads.Count;
                int active = global::System.Linq.Enumerable.Count<DownloadEntry>(DownloadManager.Downloads, (DownloadEntry d) => d.IsActive);
                int done = global::System.Linq.Enumerable.Count<DownloadEntry>(DownloadManager.Downloads, (DownloadEntry d) => d.IsDone);
                this.footerLeft.Text = string.Format("{0} total  •  {1} active  •  {2} done", total, active, done);
                // Zero entries collapse the footer, and the first added entry shows it again.
                this.footerBorder.Visibility = ((total > 0) ? global::System.Windows.Visibility.Visible : global::System.Windows.Visibility.Collapsed);
            });
        }
        /// <summary>
        /// Refreshes on every kind of collection change, including removals and resets, which
        /// OnDownloadsAdded does not look at.
        /// </summary>
        internal void OnDownloadsCollectionChanged(global::System.Object s, global::System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            this.RefreshFooter();
        }
        /// <summary>
        /// Hooks the shared property handler onto each newly added entry, so later changes on that
        /// entry also refresh the footer.
        /// </summary>
        internal void OnDownloadsAdded(global::System.Object s, global::System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // NewItems is null for notifications that add nothing, such as removals, so those are
            // skipped.
            if (e.NewItems != null)
            {
                global::System.Collections.IEnumerator enumerator = e.NewItems.GetEnumerator();
                try
                {
                    while (enumerator.MoveNext())
                    {
                        // Each item is cast to DownloadEntry, so an item of another type throws
                        // InvalidCastException here.
                        DownloadEntry downloadEntry = (DownloadEntry)enumerator.Current;
                        // The ?? creates the handler on first use and stores it, so every entry
                        // gets the same delegate instance.
                        downloadEntry.PropertyChanged += this.entryChangedHandler ?? (this.entryChangedHandler = new global::System.ComponentModel.PropertyChangedEventHandler(this.OnEntryPropertyChanged));
                    }
                    return;
                }
                finally
                {
                    global::System.IDisposable disposable;
                    if ((disposable = (enumerator as global::System.IDisposable)) != null)
                    {
                        disposable.Dispose();
                    }
                }
            }
        }
        /// <summary>
        /// Does not check which property changed: any change on any subscribed entry triggers a
        /// full recount.
        /// </summary>
        internal void OnEntryPropertyChanged(global::System.Object b, global::System.ComponentModel.PropertyChangedEventArgs __)
        {
            this.RefreshFooter();
        }
    }

    /// <summary>
    /// The downloads list under the title bar's downloads button: one row per DownloadManager entry
    /// (name, status, progress, cancel) and a footer with the totals. Rows follow the collection as
    /// entries are added and cleared.
    /// </summary>
    private global::System.Windows.Controls.Primitives.Popup BuildDownloadPopup()
    {
        // Rows for the entries already present when the popup is built. Later entries arrive
        // through the CollectionChanged handler below.
        var list = new StackPanel();
        foreach (var entry in DownloadManager.Downloads)
            list.Children.Add(BuildDownloadRow(entry));
        // Keeps the row list in step with the collection. A removed entry loses the Border whose
        // Tag is that entry (BuildDownloadRow sets Tag), and each added entry gets a new row
        // appended at the bottom.
        DownloadManager.Downloads.CollectionChanged += (s, e) =>
        {
            if (e.OldItems != null)
                foreach (DownloadEntry old in e.OldItems)
                    list.Children.Remove(list.Children.OfType<Border>().FirstOrDefault(b => b.Tag == old));
            if (e.NewItems != null)
                foreach (DownloadEntry added in e.NewItems)
                    list.Children.Add(BuildDownloadRow(added));
        };

        // Footer state whose methods are subscribed below. Its controls are created here and
        // referenced from the popup's layout.
        var footer = new DownloadsFooterState
        {
            footerLeft = new TextBlock { Foreground = global::System.Windows.Media.Brushes.LightGray, VerticalAlignment = VerticalAlignment.Center },
            footerBorder = new Border { Padding = new Thickness(10, 6, 10, 6), BorderThickness = new Thickness(0, 1, 0, 0), BorderBrush = global::System.Windows.Media.Brushes.DimGray }
        };
        var clear = new Button { Content = "Clear finished", Padding = new Thickness(8, 2, 8, 2) };
        // Only asks DownloadManager to clear. The rows and footer then update through the
        // collection events that follow.
        clear.Click += (s, e) => DownloadManager.ClearFinished();
        var footerPanel = new DockPanel();
        DockPanel.SetDock(clear, Dock.Right);
        footerPanel.Children.Add(clear);
        footerPanel.Children.Add(footer.footerLeft);
        footer.footerBorder.Child = footerPanel;
        // Two subscriptions: the first recounts on any change, the second hooks PropertyChanged on
        // entries added from now on.
        DownloadManager.Downloads.CollectionChanged += footer.OnDownloadsCollectionChanged;
        DownloadManager.Downloads.CollectionChanged += footer.OnDownloadsAdded;
        // Entries that already exist need their PropertyChanged hooked here, because
        // OnDownloadsAdded only sees future additions. The ??= creates the shared handler if
        // OnDownloadsAdded has not done so yet.
        foreach (var entry in DownloadManager.Downloads)
            entry.PropertyChanged += footer.entryChangedHandler ??= footer.OnEntryPropertyChanged;
        // Initial count, so the footer is correct, and hidden when empty, before any event fires.
        footer.RefreshFooter();

        // Dock order matters. The header (top) and footer (bottom) are added before the
        // ScrollViewer, which as the last child fills the remaining space.
        var panel = new DockPanel { Width = 380 };
        var header = new TextBlock { Text = "Downloads", Foreground = global::System.Windows.Media.Brushes.White, FontWeight = FontWeights.SemiBold, Margin = new Thickness(10, 8, 10, 8) };
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(footer.footerBorder, Dock.Bottom);
        panel.Children.Add(header);
        panel.Children.Add(footer.footerBorder);
        // The list scrolls once it is taller than 360, so the popup height stays bounded however
        // many downloads exist.
        panel.Children.Add(new ScrollViewer { Content = list, MaxHeight = 360, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        // StaysOpen = false makes WPF close the popup when the user clicks outside it.
        return new global::System.Windows.Controls.Primitives.Popup
        {
            Child = new Border { Child = panel, Background = new global::System.Windows.Media.SolidColorBrush(global::System.Windows.Media.Color.FromRgb(15, 23, 42)), BorderBrush = global::System.Windows.Media.Brushes.DimGray, BorderThickness = new Thickness(1) },
            // Opens under the pointer, which is on the downloads button.
            Placement = global::System.Windows.Controls.Primitives.PlacementMode.MousePoint,
            StaysOpen = false
        };
    }

    /// <summary>
    /// Builds one row for an entry and wires a DownloadRowState to it. Status and Progress are
    /// data-bound directly to the entry. The action button and the colors are set by the state
    /// object's Update methods, once here and then from the entry's PropertyChanged events. The
    /// returned Border carries the entry in Tag, which the popup's removal logic relies on.
    /// </summary>
    private Border BuildDownloadRow(DownloadEntry entry)
    {
        var row = new DownloadRowState
        {
            entry = entry,
            owner = this,
            rowBorder = new Border { Tag = entry, Padding = new Thickness(10, 6, 10, 6), Background = global::System.Windows.Media.Brushes.Transparent },
            statusLabel = new TextBlock { FontSize = 11 },
            progressBar = new ProgressBar { Height = 4, Maximum = 100, Margin = new Thickness(0, 4, 0, 0) },
            actionBtn = new Button { Width = 26, Height = 26, BorderThickness = new Thickness(0), Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center }
        };
        // A binding with Source = entry follows the entry's own change notifications, with no
        // DataContext needed.
        row.statusLabel.SetBinding(TextBlock.TextProperty, new global::System.Windows.Data.Binding(nameof(DownloadEntry.Status)) { Source = entry });
        // Maximum is 100, so Progress is read as a percentage: a value of 45 fills 45% of the bar.
        row.progressBar.SetBinding(global::System.Windows.Controls.Primitives.RangeBase.ValueProperty, new global::System.Windows.Data.Binding(nameof(DownloadEntry.Progress)) { Source = entry });

        var text = new StackPanel();
        // The file name is set once here and is not bound, so it does not follow later changes.
        text.Children.Add(new TextBlock { Text = entry.FileName, Foreground = global::System.Windows.Media.Brushes.White, TextTrimming = TextTrimming.CharacterEllipsis });
        text.Children.Add(row.statusLabel);
        text.Children.Add(row.progressBar);
        var content = new DockPanel();
        // The button is docked right and added before the text, so the text panel fills the space
        // to its left.
        DockPanel.SetDock(row.actionBtn, Dock.Right);
        content.Children.Add(row.actionBtn);
        content.Children.Add(text);
        row.rowBorder.Child = content;

        row.rowBorder.MouseEnter += row.OnRowMouseEnter;
        row.rowBorder.MouseLeave += row.OnRowMouseLeave;
        row.actionBtn.Click += row.OnActionClick;
        // All three handlers listen to the same event and each filters property names for itself.
        entry.PropertyChanged += row.OnActionEntryPropertyChanged;
        entry.PropertyChanged += row.OnProgressEntryPropertyChanged;
        entry.PropertyChanged += row.OnStatusEntryPropertyChanged;
        // Sets the initial appearance, because the PropertyChanged handlers only react to later
        // changes.
        row.UpdateActionButton();
        row.UpdateProgressBarColor();
        row.UpdateStatusColor();
        return row.rowBorder;
    }

    /// <summary>
    /// Per-row state that holds the row's controls and its entry. Its methods are the row's event
    /// handlers.
    /// </summary>
    private sealed class DownloadRowState
    {
        public global::System.Windows.Controls.Border rowBorder;
        public DownloadEntry entry;
        public global::System.Windows.Controls.Button actionBtn;
        public MainWindow owner;
        public global::System.Windows.Controls.Border progressFillBorder;
        public global::System.Windows.Controls.Border progressTrack;
        public global::System.Windows.Controls.ProgressBar progressBar;
        public global::System.Windows.Controls.TextBlock statusLabel;
        /// <summary>
        /// Hover highlight. OnRowMouseLeave sets the background back to transparent.
        /// </summary>
        internal void OnRowMouseEnter(global::System.Object s, global::System.Windows.Input.MouseEventArgs e)
        {
            this.rowBorder.Background = new global::System.Windows.Media.SolidColorBrush(global::System.Windows.Media.Color.FromRgb(19, 29, 47));
        }
        internal void OnRowMouseLeave(global::System.Object s, global::System.Windows.Input.MouseEventArgs e)
        {
            this.rowBorder.Background = global::System.Windows.Media.Brushes.Transparent;
        }
        /// <summary>
        /// Picks one of three button looks in a fixed order: done wins over failed, and anything
        /// else counts as running and can be canceled. Done and failed disable the button, so a
        /// finished entry offers no cancel. The change is queued on the dispatcher, so it can be
        /// requested from any thread.
        /// </summary>
        internal void UpdateActionButton()
        {
            global::System.Windows.Application.Current.Dispatcher.InvokeAsync(delegate ()
            {
                if (this.entry.IsDone)
                {
                    this.actionBtn.Content = new global::System.Windows.Controls.TextBlock
                    {
                        Text = "✓",
                        Foreground = new global::System.Windows.Media.SolidColorBrush(global::System.Windows.Media.Color.FromRgb(34, 197, 94)),
                        FontSize = 13.0,
                        FontWeight = global::System.Windows.FontWeights.Bold
                    };
                    this.actionBtn.ToolTip = "Completed";
                    this.actionBtn.IsEnabled = false;
                    this.actionBtn.Background = new global::System.Windows.Media.SolidColorBrush(global::System.Windows.Media.Color.FromRgb(15, 42, 26));
                    return;
                }
                if (this.entry.IsFailed)
                {
                    this.actionBtn.Content = new global::System.Windows.Controls.TextBlock
                    {
                        Text = "✕",
                        Foreground = new global::System.Windows.Media.SolidColorBrush(global::System.Windows.Media.Color.FromRgb(231, 76, 60)),
                        FontSize = 13.0,
                        FontWeight = global::System.Windows.FontWeights.Bold
                    };
                    // The tooltip shows the entry's Status text at the moment of redraw.
                    this.actionBtn.ToolTip = this.entry.Status;
                    this.actionBtn.IsEnabled = false;
                    this.actionBtn.Background = new global::System.Windows.Media.SolidColorBrush(global::System.Windows.Media.Color.FromRgb(42, 15, 15));
                    return;
                }
                this.actionBtn.Content = new global::System.Windows.Controls.TextBlock
                {
                    Text = "✕",
                    Foreground = new global::System.Windows.Media.SolidColorBrush(global::System.Windows.Media.Color.FromRgb(148, 163, 184)),
                    FontSize = 11.0
                };
                this.actionBtn.ToolTip = "Cancel download";
                this.actionBtn.IsEnabled = true;
                this.actionBtn.Background = new global::System.Windows.Media.SolidColorBrush(global::System.Windows.Media.Color.FromRgb(43, 59, 86));
            });
        }
        /// <summary>
        /// Cancels the entry's token source if it has one, then stops the download through the
        /// window's _svc when the entry has a nonzero SdkHandle. Exceptions from either step are
        /// swallowed, and the entry is then marked Canceled with Progress 0 and the button is
        /// redrawn.
        /// </summary>
        internal void OnActionClick(global::System.Object s, global::System.Windows.RoutedEventArgs e)
        {
            try
            {
                global::System.Threading.CancellationTokenSource cancellationTokenSource = this.entry.Cts;
                if (cancellationTokenSource != null)
                {
                    cancellationTokenSource.Cancel();
                }
                // A handle of 0 means there is nothing to stop, so the service call is skipped.
                if (this.entry.SdkHandle != 0L)
                {
                    try
                    {
                        // The ?. skips the call when _svc is null.
                        this.owner._svc?.StopDownload(this.entry.SdkHandle);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
            // What IsDone and IsFailed report afterwards depends on DownloadEntry. The explicit
            // UpdateActionButton call below redraws whichever notifications fire.
            this.entry.Status = "Canceled";
            this.entry.Progress = 0;
            this.UpdateActionButton();
        }
        /// <summary>
        /// Redraws the button on Status, IsDone or IsFailed changes. Progress changes are ignored
        /// because they do not affect the button.
        /// </summary>
        internal void OnActionEntryPropertyChanged(global::System.Object s, global::System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Status" || e.PropertyName == "IsDone" || e.PropertyName == "IsFailed")
            {
                this.UpdateActionButton();
            }
        }
        /// <summary>
        /// Uses the same done, failed, otherwise order as the other Update methods, applied to the
        /// fill border's background.
        /// </summary>
        internal void UpdateProgressFillColor()
        {
            global::System.Windows.Application.Current.Dispatcher.InvokeAsync(delegate ()
            {
                if (this.entry.IsDone)
                {
                    this.progressFillBorder.Background = new global::System.Windows.Media.SolidColorBrush(global::System.Windows.Media.Color.FromRgb(34, 197, 94));
                    return;
                }
                if (this.entry.IsFailed)
                {
                    this.progressFillBorder.Background = new global::System.Windows.Media.SolidColorBrush(global::System.Windows.Media.Color.FromRgb(231, 76, 60));
                    return;
                }
                this.progressFillBorder.Background = new global::System.Windows.Media.SolidColorBrush(global::System.Windows.Media.Color.FromRgb(44, 95, 224));
            });
        }
        /// <summary>
        /// Sizes the fill border to Progress percent of the track's rendered width. Example:
        /// Progress 25 on a 200-wide track gives a width of 50. When the track has not been laid
        /// out (ActualWidth 0), the width is set to NaN, WPF's automatic size, in place of the 0
        /// just computed. The fill color is refreshed after the width.
        /// </summary>
        internal void UpdateProgressFill()
        {
            global::System.Windows.Application.Current.Dispatcher.InvokeAsync(delegate ()
            {
                double fraction = (double)this.entry.Progress / 100.0;
                double width = this.progressTrack.ActualWidth * fraction;
                this.progressFillBorder.Width = global::System.Math.Max(0.0, width);
                if (this.progressTrack.ActualWidth == 0.0)
                {
                    this.progressFillBorder.Width = double.NaN;
                }
                this.UpdateProgressFillColor();
            });
        }
        /// <summary>
        /// Same done, failed, otherwise order and same color values as UpdateActionButton's icons,
        /// applied to the bar's foreground.
        /// </summary>
        internal void UpdateProgressBarColor()
        {
            global::System.Windows.Application.Current.Dispatcher.InvokeAsync(delegate ()
            {
                if (this.entry.IsDone)
                {
                    this.progressBar.Foreground = new global::System.Windows.Media.SolidColorBrush(global::System.Windows.Media.Color.FromRgb(34, 197, 94));
                    return;
                }
                if (this.entry.IsFailed)
                {
                    this.progressBar.Foreground = new global::System.Windows.Media.SolidColorBrush(global::System.Windows.Media.Color.FromRgb(231, 76, 60));
                    return;
                }
                this.progressBar.Foreground = new global::System.Windows.Media.SolidColorBrush(global::System.Windows.Media.Color.FromRgb(44, 95, 224));
            });
        }
        /// <summary>
        /// Reacts to the same three property names as the action handler. Progress itself is
        /// handled by the data binding.
        /// </summary>
        internal void OnProgressEntryPropertyChanged(global::System.Object s, global::System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Status" || e.PropertyName == "IsDone" || e.PropertyName == "IsFailed")
            {
                this.UpdateProgressBarColor();
            }
        }
        /// <summary>
        /// Status text color. The in-progress case uses a different value from the bar and the
        /// button.
        /// </summary>
        internal void UpdateStatusColor()
        {
            global::System.Windows.Application.Current.Dispatcher.InvokeAsync(delegate ()
            {
                if (this.entry.IsDone)
                {
                    this.statusLabel.Foreground = new global::System.Windows.Media.SolidColorBrush(global::System.Windows.Media.Color.FromRgb(34, 197, 94));
                    return;
                }
                if (this.entry.IsFailed)
                {
                    this.statusLabel.Foreground = new global::System.Windows.Media.SolidColorBrush(global::System.Windows.Media.Color.FromRgb(231, 76, 60));
                    return;
                }
                this.statusLabel.Foreground = new global::System.Windows.Media.SolidColorBrush(global::System.Windows.Media.Color.FromRgb(122, 162, 255));
            });
        }
        /// <summary>
        /// Only Status is checked, so a change announced only as IsDone or IsFailed leaves the
        /// label color unchanged until the next Status notification.
        /// </summary>
        internal void OnStatusEntryPropertyChanged(global::System.Object s, global::System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Status")
            {
                this.UpdateStatusColor();
            }
        }
    }

    /// <summary>
    /// Per-tile state for the WinForms video slot at position index in the owner's _panels. Mouse
    /// handlers on both the panel and the VideoView write the same drag record on the owner, so a
    /// drag can start on either surface.
    /// </summary>
    private sealed class VideoSlotState
    {
        public int index;
        public global::System.Windows.Forms.Panel panel;
        public global::LibVLCSharp.WinForms.VideoView videoView;
        public global::System.Windows.Forms.Button closeButton;
        public global::System.Windows.Forms.Label statusLabel;
        public MainWindow owner;

        /// <summary>
        /// Draws a placeholder only while the owner reports no video for this slot. It draws the
        /// VideoOff.png asset scaled to fit within 20% of the panel each way and centred, or a font
        /// glyph when the file is missing, then a thin border. Example: on a 400×300 panel the
        /// limits are 80×60, so a 64×64 icon scales by min(1.25, 0.9375) = 0.9375 to 60×60 and is
        /// drawn at (170,120).
        /// </summary>
        internal void OnPanelPaint(global::System.Object s, global::System.Windows.Forms.PaintEventArgs e)
        {
            if (this.owner._slotHasVideo[this.index])
            {
                return;
            }
            global::System.Drawing.Rectangle bounds = this.panel.ClientRectangle;
            // Zero-size panels are skipped, which also keeps the scale computed below from being
            // zero or negative.
            if (bounds.Width <= 0 || bounds.Height <= 0)
            {
                return;
            }
            try
            {
                string iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "VideoOff.png");
                if (File.Exists(iconPath))
                {
                    // The image is read from disk on every paint and disposed right after drawing.
                    using (global::System.Drawing.Image icon = global::System.Drawing.Image.FromFile(iconPath))
                    {
                        int maxWidth = (int)(bounds.Width * 0.2);
                        int maxHeight = (int)(bounds.Height * 0.2);
                        float scale = Math.Min((float)maxWidth / icon.Width, (float)maxHeight / icon.Height);
                        int width = (int)(icon.Width * scale);
                        int height = (int)(icon.Height * scale);
                        int x = bounds.X + (bounds.Width - width) / 2;
                        int y = bounds.Y + (bounds.Height - height) / 2;
                        e.Graphics.DrawImage(icon, x, y, width, height);
                    }
                }
                else
                {
                    // The glyph size is a sixth of the shorter side but at least 18. A 300×200
                    // panel gives 33.3, and a 90×60 panel gives 18.
                    float fontSize = Math.Max(18f, Math.Min(bounds.Width, bounds.Height) / 6f);
                    using (global::System.Drawing.Font font = new global::System.Drawing.Font("Segoe MDL2 Assets", fontSize))
                    using (global::System.Drawing.SolidBrush brush = new global::System.Drawing.SolidBrush(global::System.Drawing.Color.FromArgb(160, 180, 190, 200)))
                    {
                        string glyph = "\uE714";
                        global::System.Drawing.Size size = global::System.Windows.Forms.TextRenderer.MeasureText(glyph, font);
                        global::System.Drawing.Point origin = new global::System.Drawing.Point(bounds.X + (bounds.Width - size.Width) / 2, bounds.Y + (bounds.Height - size.Height) / 2);
                        global::System.Windows.Forms.TextRenderer.DrawText(e.Graphics, glyph, font, origin, brush.Color);
                    }
                }
                using (global::System.Drawing.Pen pen = new global::System.Drawing.Pen(global::System.Drawing.Color.FromArgb(60, 200, 210, 220), 1f))
                {
                    // Width and height minus one keep the right and bottom edges inside the client
                    // area.
                    e.Graphics.DrawRectangle(pen, bounds.X, bounds.Y, bounds.Width - 1, bounds.Height - 1);
                }
            }
            catch (Exception ex)
            {
                // Drawing errors are logged and swallowed, so they do not escape the Paint event.
                this.owner._logger.LogError("[PlaceholderDraw] ERROR", ex);
            }
        }
        /// <summary>
        /// A left press records this slot as the drag source and the start point, clears the
        /// dragging flag, and captures the mouse so the release comes back to this control even
        /// over another tile. It then activates the slot synchronously on the WPF dispatcher.
        /// </summary>
        internal void OnPanelMouseDown(global::System.Object s, global::System.Windows.Forms.MouseEventArgs e)
        {
            if (e.Button == global::System.Windows.Forms.MouseButtons.Left)
            {
                this.owner._dragSourceIndex = this.index;
                this.owner._dragStartPoint = e.Location;
                this.owner._isTileDragging = false;
                this.panel.Capture = true;
                this.owner.Dispatcher.Invoke(new Action(this.ActivatePanelSlot));
            }
        }
        internal void ActivatePanelSlot()
        {
            this.owner.SetActiveVideo(this.index);
        }
        /// <summary>
        /// The press becomes a drag only after moving TileDragThreshold or more on either axis from
        /// the press point. Smaller movements stay a click. Both points are in this control's
        /// client coordinates.
        /// </summary>
        internal void OnPanelMouseMove(global::System.Object s, global::System.Windows.Forms.MouseEventArgs e)
        {
            if (this.owner._dragSourceIndex == this.index && e.Button == global::System.Windows.Forms.MouseButtons.Left)
            {
                int dx = Math.Abs(e.Location.X - this.owner._dragStartPoint.X);
                int dy = Math.Abs(e.Location.Y - this.owner._dragStartPoint.Y);
                if (dx >= TileDragThreshold || dy >= TileDragThreshold)
                {
                    this.owner._isTileDragging = true;
                }
            }
        }
        /// <summary>
        /// Ignores releases that did not start on this slot. The point is converted to screen
        /// coordinates so FinishDrag can compare it against every panel, whichever control received
        /// the event.
        /// </summary>
        internal void OnPanelMouseUp(global::System.Object s, global::System.Windows.Forms.MouseEventArgs e)
        {
            if (this.owner._dragSourceIndex != this.index || e.Button != global::System.Windows.Forms.MouseButtons.Left)
            {
                return;
            }
            this.panel.Capture = false;
            this.FinishDrag(this.panel.PointToScreen(e.Location));
        }
        /// <summary>
        /// A left double-click activates the slot and then hands it to the window's tile
        /// double-click handling, both on the dispatcher.
        /// </summary>
        internal void OnPanelMouseDoubleClick(global::System.Object s, global::System.Windows.Forms.MouseEventArgs e)
        {
            if (e.Button == global::System.Windows.Forms.MouseButtons.Left)
            {
                this.owner.Dispatcher.Invoke(new Action(this.ActivateAndHandleDoubleClick));
            }
        }
        internal void ActivateAndHandleDoubleClick()
        {
            this.owner.SetActiveVideo(this.index);
            this.owner.HandleTileDoubleClick(this.index);
        }
        /// <summary>
        /// Same as OnPanelMouseDown, but the mouse is captured on the VideoView.
        /// </summary>
        internal void OnVideoMouseDown(global::System.Object s, global::System.Windows.Forms.MouseEventArgs e)
        {
            if (e.Button == global::System.Windows.Forms.MouseButtons.Left)
            {
                this.owner._dragSourceIndex = this.index;
                this.owner._dragStartPoint = e.Location;
                this.owner._isTileDragging = false;
                this.videoView.Capture = true;
                this.owner.Dispatcher.Invoke(new Action(this.ActivateVideoSlot));
            }
        }
        internal void ActivateVideoSlot()
        {
            this.owner.SetActiveVideo(this.index);
        }
        internal void OnVideoMouseMove(global::System.Object s, global::System.Windows.Forms.MouseEventArgs e)
        {
            if (this.owner._dragSourceIndex == this.index && e.Button == global::System.Windows.Forms.MouseButtons.Left)
            {
                int dx = Math.Abs(e.Location.X - this.owner._dragStartPoint.X);
                int dy = Math.Abs(e.Location.Y - this.owner._dragStartPoint.Y);
                if (dx >= TileDragThreshold || dy >= TileDragThreshold)
                {
                    this.owner._isTileDragging = true;
                }
            }
        }
        internal void OnVideoMouseUp(global::System.Object s, global::System.Windows.Forms.MouseEventArgs e)
        {
            if (this.owner._dragSourceIndex != this.index || e.Button != global::System.Windows.Forms.MouseButtons.Left)
            {
                return;
            }
            this.videoView.Capture = false;
            this.FinishDrag(this.videoView.PointToScreen(e.Location));
        }
        /// <summary>
        /// Resets the drag source to -1 first, so later moves or releases are ignored whatever
        /// happens below. Without the dragging flag the gesture was a click and nothing moves.
        /// Otherwise the target is the first panel whose screen rectangle contains the release
        /// point. A drop outside every panel, or back onto the source, does nothing. A real move
        /// runs MovePlaybackBetweenScreens on the dispatcher, and any failure is shown in a message
        /// box.
        /// </summary>
        private void FinishDrag(global::System.Drawing.Point screenPoint)
        {
            int source = this.owner._dragSourceIndex;
            this.owner._dragSourceIndex = -1;
            if (!this.owner._isTileDragging)
            {
                this.owner._isTileDragging = false;
                return;
            }
            this.owner._isTileDragging = false;
            int target = -1;
            for (int i = 0; i < this.owner._panels.Length; i++)
            {
                global::System.Windows.Forms.Panel candidate = this.owner._panels[i];
                if (candidate.RectangleToScreen(candidate.ClientRectangle).Contains(screenPoint))
                {
                    target = i;
                    break;
                }
            }
            if (target >= 0 && target != source)
            {
                this.owner.Dispatcher.Invoke(new Action(delegate ()
                {
                    try
                    {
                        this.owner.MovePlaybackBetweenScreens(source, target);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Tile drag-drop failed: " + ex.Message);
                    }
                }));
            }
        }
        /// <summary>
        /// Unlike the panel double-click, this path does not call SetActiveVideo first.
        /// </summary>
        internal void OnVideoMouseDoubleClick(global::System.Object s, global::System.Windows.Forms.MouseEventArgs e)
        {
            if (e.Button == global::System.Windows.Forms.MouseButtons.Left)
            {
                this.owner.Dispatcher.Invoke(new Action(this.HandleVideoDoubleClick));
            }
        }
        internal void HandleVideoDoubleClick()
        {
            this.owner.HandleTileDoubleClick(this.index);
        }
        /// <summary>
        /// The close button stops this slot through StopScreen, run synchronously on the WPF
        /// dispatcher.
        /// </summary>
        internal void OnCloseClick(global::System.Object s, EventArgs e)
        {
            this.owner.Dispatcher.Invoke(new Action(this.StopSlot));
        }
        internal void StopSlot()
        {
            this.owner.StopScreen(this.index);
        }
        /// <summary>
        /// Keeps the close button 6 pixels from the top-right corner: a 400-wide panel with a
        /// 24-wide button puts it at x = 370. The repaint recentres the placeholder.
        /// </summary>
        internal void OnPanelResize(global::System.Object s, EventArgs e)
        {
            this.closeButton.Location = new global::System.Drawing.Point(this.panel.Width - this.closeButton.Width - 6, 6);
            this.panel.Invalidate();
        }
        /// <summary>
        /// Pins the status label, at its preferred size, 8 pixels from the bottom-right corner.
        /// Nothing happens while the panel has no size. Example: a 400×300 panel with a 90×20 label
        /// puts the label at (302, 272).
        /// </summary>
        internal void PositionStatusLabel()
        {
            if (this.panel.Width == 0 || this.panel.Height == 0)
            {
                return;
            }
            this.statusLabel.Size = this.statusLabel.PreferredSize;
            int margin = 8;
            this.statusLabel.Left = this.panel.Width - this.statusLabel.Width - margin;
            this.statusLabel.Top = this.panel.Height - this.statusLabel.Height - margin;
        }
        /// <summary>
        /// Called for both panel and label layout changes, so the label follows a resize of either.
        /// </summary>
        internal void OnPanelLayoutChanged(global::System.Object s, EventArgs e)
        {
            this.PositionStatusLabel();
        }
        internal void OnStatusLayoutChanged(global::System.Object s, EventArgs e)
        {
            this.PositionStatusLabel();
        }
        /// <summary>
        /// Clicking the slot activates it through SetActiveVideo on the WPF dispatcher.
        /// </summary>
        internal void OnSlotClicked(global::System.Object s, EventArgs e)
        {
            this.owner.Dispatcher.Invoke(new Action(this.ActivateSlot));
        }
        internal void ActivateSlot()
        {
            this.owner.SetActiveVideo(this.index);
        }
    }

    /// <summary>
    /// Sidebar state for one device. It handles removal from the saved device list, the expand
    /// toggle, and keeping the master and channel checkboxes in sync.
    /// </summary>
    private sealed class DeviceSidebarState
    {
        public DeviceInfo device;
        public MainWindow owner;
        public global::System.Windows.Controls.StackPanel channelsStack;
        public global::System.Windows.Controls.TextBlock selectedCount;
        /// <summary>
        /// True while code, not the user, is changing checkbox values. It stops the master handlers
        /// from fanning out and keeps UpdateSelectionCount from rewriting the master mid-update.
        /// </summary>
        public bool suppressMasterSync;
        public global::System.Windows.Controls.CheckBox masterCheckBox;
        public global::System.Windows.Controls.Button expandButton;
        /// <summary>
        /// Cached predicate, created once on first delete and reused after that.
        /// </summary>
        public global::System.Func<DeviceInfo, bool> deviceMatcher;
        public global::System.Windows.RoutedEventHandler cachedCheckedHandler;
        public global::System.Windows.RoutedEventHandler cachedUncheckedHandler;
        /// <summary>
        /// After Yes, reads the JSON device list from settings (a null result becomes an empty
        /// list), removes the first device with the same Ip, writes the list back indented and
        /// saves it. Errors are logged and shown. The finally block reloads the sidebar whether or
        /// not the save worked.
        /// </summary>
        internal void OnDeleteClick(global::System.Object s, global::System.Windows.RoutedEventArgs e)
        {
            MessageBoxResult messageBoxResult = MessageBox.Show("Are you sure you want to delete this device?\n\nIP: " + this.device.Ip, "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (messageBoxResult == MessageBoxResult.Yes)
            {
                try
                {
                    List<DeviceInfo> list = Newtonsoft.Json.JsonConvert.DeserializeObject<List<DeviceInfo>>(Properties.Settings.Default.DeviceData) ?? new List<DeviceInfo>();
                    // Only the first match is removed. Other saved entries with the same Ip stay.
                    DeviceInfo deviceInfo = list.FirstOrDefault(this.deviceMatcher ?? (this.deviceMatcher = this.MatchesDevice));
                    if (deviceInfo != null)
                    {
                        list.Remove(deviceInfo);
                    }
                    Properties.Settings.Default.DeviceData = Newtonsoft.Json.JsonConvert.SerializeObject(list, Newtonsoft.Json.Formatting.Indented);
                    Properties.Settings.Default.Save();
                }
                catch (Exception ex)
                {
                    this.owner._logger.LogError("Error AddDeviceToSidebar()", ex);
                    MessageBox.Show(ex.ToString(), "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
                finally
                {
                    this.owner.LoadSavedDevices();
                }
            }
        }
        /// <summary>
        /// Devices are matched by Ip alone.
        /// </summary>
        internal bool MatchesDevice(DeviceInfo d)
        {
            return d.Ip == this.device.Ip;
        }
        // ── Master checkbox logic ──
        internal void OnChannelChecked(global::System.Object s, global::System.Windows.RoutedEventArgs e)
        {
            this.UpdateSelectionCount();
        }
        internal void OnChannelUnchecked(global::System.Object s, global::System.Windows.RoutedEventArgs e)
        {
            this.UpdateSelectionCount();
        }
        /// <summary>
        /// Counts channels as the Grid children of channelsStack that contain a CheckBox, using the
        /// first CheckBox in each. Grids without one are not counted. Unchecked and indeterminate
        /// (null) both count as not selected. Example: 3 of 4 checked gives "3/4 selected" and an
        /// unchecked master.
        /// </summary>
        internal void UpdateSelectionCount()
        {
            int checkedCount = 0;
            int channelCount = 0;
            foreach (Grid grid in global::System.Linq.Enumerable.OfType<global::System.Windows.Controls.Grid>(this.channelsStack.Children))
            {
                CheckBox checkBox = global::System.Linq.Enumerable.FirstOrDefault<CheckBox>(global::System.Linq.Enumerable.OfType<CheckBox>(grid.Children));
                if (checkBox != null)
                {
                    channelCount++;
                    if (checkBox.IsChecked.GetValueOrDefault())
                    {
                        checkedCount++;
                    }
                }
            }
            this.selectedCount.Text = string.Format("{0}/{1} selected", checkedCount, channelCount);
            if (!this.suppressMasterSync)
            {
                // The master box is checked only when every counted channel is checked. With zero
                // channels it stays unchecked, so an empty device never shows as fully selected.
                // The flag keeps the master handlers from fanning this value out to the channels.
                this.suppressMasterSync = true;
                this.masterCheckBox.IsChecked = new bool?(channelCount > 0 && checkedCount == channelCount);
                this.suppressMasterSync = false;
            }
        }
        /// <summary>
        /// The user checked the master, so every channel checkbox is set to true while the flag is
        /// raised. Any channel handler that calls UpdateSelectionCount then leaves the master
        /// alone. One recount follows at the end.
        /// </summary>
        internal void OnMasterChecked(global::System.Object s, global::System.Windows.RoutedEventArgs e)
        {
            // Returns when the change came from UpdateSelectionCount setting the master.
            if (this.suppressMasterSync) return;
            this.suppressMasterSync = true;
            foreach (Grid grid in global::System.Linq.Enumerable.OfType<global::System.Windows.Controls.Grid>(this.channelsStack.Children))
            {
                CheckBox checkBox = global::System.Linq.Enumerable.FirstOrDefault<CheckBox>(global::System.Linq.Enumerable.OfType<CheckBox>(grid.Children));
                if (checkBox != null)
                {
                    checkBox.IsChecked = new bool?(true);
                }
            }
            this.suppressMasterSync = false;
            this.UpdateSelectionCount();
        }
        /// <summary>
        /// Mirror of OnMasterChecked: every channel checkbox is cleared while the flag is raised,
        /// then the count is recomputed once.
        /// </summary>
        internal void OnMasterUnchecked(global::System.Object s, global::System.Windows.RoutedEventArgs e)
        {
            if (this.suppressMasterSync) return;
            this.suppressMasterSync = true;
            foreach (Grid grid in global::System.Linq.Enumerable.OfType<global::System.Windows.Controls.Grid>(this.channelsStack.Children))
            {
                CheckBox checkBox = global::System.Linq.Enumerable.FirstOrDefault<CheckBox>(global::System.Linq.Enumerable.OfType<CheckBox>(grid.Children));
                if (checkBox != null)
                {
                    checkBox.IsChecked = new bool?(false);
                }
            }
            this.suppressMasterSync = false;
            this.UpdateSelectionCount();
        }
        /// <summary>
        /// Toggles the channel list. The button shows the current state: ▶ when collapsed, ▼ when
        /// expanded.
        /// </summary>
        internal void OnExpandClick(global::System.Object s, global::System.Windows.RoutedEventArgs e)
        {
            if (this.channelsStack.Visibility == global::System.Windows.Visibility.Visible)
            {
                this.channelsStack.Visibility = global::System.Windows.Visibility.Collapsed;
                this.expandButton.Content = "▶";
            }
            else
            {
                this.channelsStack.Visibility = global::System.Windows.Visibility.Visible;
                this.expandButton.Content = "▼";
            }
        }
        /// <summary>
        /// For a device with a single channel, the count text is fixed rather than counted from
        /// channelsStack.
        /// </summary>
        internal void OnSingleChannelChecked(global::System.Object s, global::System.Windows.RoutedEventArgs e)
        {
            this.selectedCount.Text = "1/1 selected";
        }
        internal void OnSingleChannelUnchecked(global::System.Object s, global::System.Windows.RoutedEventArgs e)
        {
            this.selectedCount.Text = "0/1 selected";
        }
    }

    /// <summary>
    /// State for one channel row: hover highlight, and toggling the row's checkbox by clicking
    /// anywhere on the row.
    /// </summary>
    private sealed class ChannelItemState
    {
        public global::System.Windows.Controls.Grid channelItem;
        public global::System.Windows.Controls.CheckBox channelCheckBox;
        public MainWindow.DeviceSidebarState parentState;
        internal void OnItemMouseEnter(global::System.Object s, global::System.Windows.Input.MouseEventArgs e)
        {
            this.channelItem.Background = new global::System.Windows.Media.SolidColorBrush((global::System.Windows.Media.Color)global::System.Windows.Media.ColorConverter.ConvertFromString("#374151"));
        }
        internal void OnItemMouseLeave(global::System.Object s, global::System.Windows.Input.MouseEventArgs e)
        {
            this.channelItem.Background = global::System.Windows.Media.Brushes.Transparent;
        }
        /// <summary>
        /// A click anywhere on the row flips the checkbox, and an indeterminate (null) state stays
        /// null. The selection count is then refreshed explicitly.
        /// </summary>
        internal void OnItemMouseDown(global::System.Object s, global::System.Windows.Input.MouseButtonEventArgs e)
        {
            bool? isChecked = this.channelCheckBox.IsChecked;
            this.channelCheckBox.IsChecked = (isChecked != null) ? new bool?(!isChecked.GetValueOrDefault()) : null;
            this.parentState.UpdateSelectionCount();
        }
    }
}
