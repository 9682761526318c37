/*
 * Shows recordings found on saved devices in a paged grid with check boxes, and lets the user play
 * or download them. When the window loads, it reads the request from DataContext and logs in to
 * each requested device. It then searches every channel on a worker thread and appends rows to
 * _allRecordings on the dispatcher. ApplyFilters copies the rows into _filteredRecordings, and
 * RefreshPage cuts the current page into _pagedRecordings, which the grid displays. Play actions
 * fill the Selected* properties, set DialogResult and close, so the caller reads them after the
 * dialog ends. Downloads register the row globally, start an SDK download and poll its progress,
 * keeping a token source per SDK handle so Cancel can stop the poll.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RenraTo.Models;
using System.IO;
using RenraTo.Properties;
using RenraTo.Services;

namespace RenraTo
{
    public partial class SearchResultsDialog : Window
    {
        // Paged view
        private ObservableCollection<RecordingItem> _allRecordings; // full dataset
        private ObservableCollection<RecordingItem> _filteredRecordings; // after filters
        private ObservableCollection<RecordingItem> _pagedRecordings; // current page
        /// <summary>
        /// RefreshPage and UpdateUI both divide by this, so it must stay above zero; with 45 rows
        /// it gives ceil(45 / 20) = 3 pages.
        /// </summary>
        private int _pageSize = 20;
        /// <summary>
        /// Only RefreshPage assigns this, after clamping; until the first RefreshPage call it stays
        /// 0, so UpdateUI would show "Page 0 / 1".
        /// </summary>
        private int _currentPage; // 1..N
        private readonly JfSdkService _svc;                          // guard against nulls
        /// <summary>
        /// Caps concurrent StartDownloadForItemAsync calls from batch clicks at three; one click's
        /// loop awaits each download to its end, so the cap only matters when several batch clicks
        /// overlap.
        /// </summary>
        private readonly SemaphoreSlim _batchLimiter = new SemaphoreSlim(3, 3); // for batch downloads
        private readonly ILoggingService _logger;
        private readonly UpgradeService _upgrade;
        /// <summary>
        /// Maps an SDK download handle to the token source of its poll. Entries are removed in a
        /// finally that can run on a pool thread after ConfigureAwait(false), while
        /// CancelButton_Click reads them on the UI thread.
        /// </summary>
        private readonly ConcurrentDictionary<long, CancellationTokenSource> _ctsByHandle
             = new ConcurrentDictionary<long, CancellationTokenSource>();

        /// <summary>
        /// Set only by PlayButton_Click for single-row playback, just before the dialog closes with
        /// DialogResult true.
        /// </summary>
        public PlaybackRequest SelectedPlaybackRequest { get; private set; }
        /// <summary>
        /// The text of the row Id before its first '-'.
        /// </summary>
        public string SelectedDeviceId { get; private set; }
        /// <summary>
        /// Filled together with SelectedDeviceIds by PlaySelected_Click, so index i of both lists
        /// describes the same row.
        /// </summary>
        public List<PlaybackRequest> SelectedPlaybackRequests { get; private set; } = new List<PlaybackRequest>();
        public List<string> SelectedDeviceIds { get; private set; } = new List<string>();
        /// <summary>
        /// All three services must be non-null or the constructor throws before any UI is built; a
        /// null args is allowed.
        /// </summary>
        public SearchResultsDialog(JfSdkService svc, SearchRecordingsRequest args, ILoggingService logger, UpgradeService upgrade)
        {
            _svc = svc ?? throw new ArgumentNullException(nameof(svc));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _upgrade = upgrade ?? throw new ArgumentNullException(nameof(upgrade));

            // Must run before ResultsDataGrid and the text blocks below are touched, since they
            // come from the XAML.
            InitializeComponent();
            // A null args is replaced by an empty request, so the Loaded handler still finds a
            // request in DataContext.
            DataContext = args ?? new SearchRecordingsRequest();
            _allRecordings = new ObservableCollection<RecordingItem>();
            _filteredRecordings = new ObservableCollection<RecordingItem>();
            _pagedRecordings = new ObservableCollection<RecordingItem>();
            ResultsDataGrid.ItemsSource = _pagedRecordings;
            LoadSavedDevices(); // Load devices automatically

            // Initialize with provided args
            if (args != null)
            {
               
                // Swaps in fresh empty collections, rebinds the grid and runs ApplyFilters, so the
                // grid starts empty on page 1 before Loaded fetches data.
                InitializeData(args);
            }

            // Fetching is deferred to Loaded so the window and its loading overlay are on screen
            // while devices are queried.
            this.Loaded += SearchResultsDialog_Loaded;

            UpdateUI();
        }
        /// <summary>
        /// Runs once per load in this order: show overlay, empty all three lists, await the device
        /// search, copy rows to the filtered list and page 1, hide overlay. As an async void
        /// handler, it must catch everything itself; the overlay is hidden even on failure.
        /// </summary>
        private async void SearchResultsDialog_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                ShowLoader();

                var args = this.DataContext as SearchRecordingsRequest;

                // Cleanup first (on UI thread)
                _allRecordings.Clear();
                _filteredRecordings.Clear();
                _pagedRecordings.Clear();
                // Points the grid at the current _pagedRecordings instance, which InitializeData
                // replaced after the constructor's first binding.
                ResultsDataGrid.ItemsSource = _pagedRecordings;

                if (args != null)
                {
                    // Heavy work off the UI thread; insert on UI via dispatcher inside LoadRecordingsAsync
                    await LoadRecordingsAsync(args);
                }
                else
                {
                    // Defensive: if args itself is null, close
                    DialogResult = true;
                    Close();
                }

                // Ensure staging->_allRecordings applied
                ApplyFilters();
            }
            catch (Exception ex)
            {
                // Load errors are logged and shown as a warning, and the dialog stays open showing
                // whatever rows were already added.
                _logger?.LogError("Search load failed", ex);
                MessageBox.Show(ex.Message, "Load Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                HideLoader();
            }
        }
        /// <summary>
        /// Reads the device list from the settings JSON and returns silently, adding no rows, when
        /// there is no JSON, no requested ids or no match. For each device it logs in, fetches a
        /// salt, then searches each distinct requested channel on a worker thread. Found segments
        /// become rows added through the dispatcher. Zero rows in total closes the dialog with a
        /// message.
        /// </summary>
        private async Task LoadRecordingsAsync(SearchRecordingsRequest args)
        {
            var json = Settings.Default.DeviceData;
            if (string.IsNullOrWhiteSpace(json)) return;

            var allDevices = JsonSerializer.Deserialize<List<DeviceInfo>>(json);
            // A null deviceIds list or an empty one ends the search here with no message.
            if (allDevices == null || args.deviceIds == null || args.deviceIds.Count == 0) return;

            // Requested ids are matched against each device's Ip, so a device listed twice in
            // settings is queried twice.
            var selectedDevices = allDevices.Where(d => args.deviceIds.Contains(d.Ip)).ToList();
            if (selectedDevices.Count == 0) return;

            // Allowed selection (loop one by one)
            var selectedChannels =
                (args.Channel?.Any() == true)
                    ? args.Channel.Distinct().ToList()
                    : new List<int> { 0 }; // default when no channel is given

            // Counts rows across all devices and channels; it is only changed inside dispatcher
            // callbacks on the UI thread.
            int totalRecordings = 0;

            foreach (var device in selectedDevices)
            {
                try
                {
                    // Login is synchronous and runs on the calling thread before the salt request.
                    _svc.Login(device.Ip, device.Username, device.Password);
                    // A missing salt is only logged; the channel searches for this device still
                    // run.
                    var (salt, msg) = await _upgrade.ConnectAndGetSaltAsync(device.Ip, device.Username, device.Password);
                    if (string.IsNullOrEmpty(salt))
                    {
                        _logger?.LogError("Salt missing for " + device.Ip + ": " + msg, null);
                    }

                    // Loop channels one by one
                    foreach (int ch in selectedChannels)
                    {
                        // Pass 0-based channel to SDK
                        var perChannelArgs = new SearchRecordingsRequest
                        {
                            Channel = new List<int> { ch - 1 },

                            BeginTime = args.BeginTime,
                            EndTime = args.EndTime,
                            ReqType = args.ReqType
                        };

                        // Count new rows added from this call
                        var segments = await Task.Run(() => _svc.SearchRecordings(device.Ip, perChannelArgs));
                        // Closed by the user while the search ran: nothing more to query or show.
                        if (!IsVisible) return;
                        // A null result closes the whole dialog and stops querying the remaining
                        // channels and devices, while an empty list only adds no rows.
                        if (segments == null)
                        {
                            
                            MessageBox.Show("No recordings found in the specified time range");
                            DialogResult = true;
                            Close();
                            return;
                        }

                        // Each row keeps the requested 1-based channel, while the SDK got it minus
                        // one: for requested channel 3, the SDK searches channel 2, and the row
                        // has Id "<ip>-3" and Channel 3.
                        await Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            foreach (var seg in segments)
                            {
                                _allRecordings.Add(new RecordingItem
                                {
                                    Id = $"{device.Ip}-{ch}", // 1-based in UI/ID
                                    Channel = ch,             // 1-based display
                                    Status = " ",
                                    StartTime = seg.BeginTime,
                                    EndTime = seg.EndTime,
                                    Size = seg.FileLengthBytes.HasValue ? FormatSize(seg.FileLengthBytes.Value) : "Unknown",
                                    FileName = seg.FileName,
                                    SizeBytes = seg.FileLengthBytes ?? 0
                                });
                                // Runs inside the dispatcher callback, so the count seen at the
                                // end includes every row added.
                                totalRecordings++;
                            }
                        });
                    }
                }
                
                catch (Exception ex)
                {
                    // Closes the dialog, reports and ends the search, so no other device is
                    // queried for the closed dialog.
                    Close();
                    // The message box is shown after Close, so it appears with the dialog already
                    // closing.
                    MessageBox.Show("Failed to process device " + device.Ip +
                      ex?.ToString());
                    _logger?.LogError("Failed to process device " + device.Ip, ex);
                    // Returning here skips the zero-results check below, so no second message
                    // appears.
                    return;
                }
            }

            // Runs after all devices finish; DialogResult true plus Close ends the modal dialog,
            // with the summary message shown afterwards.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                if (totalRecordings == 0)
                {
                    DialogResult = true;
                    Close();
                    MessageBox.Show(
                        "No recordings found in the specified time range.\n\n" +
                        $"Channels: {string.Join(", ", selectedChannels)}\n" +
                        $"Time: {args.BeginTime} to {args.EndTime}",
                        "No Results",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                // Later overwritten with the same count by UpdateUI once the Loaded handler runs
                // ApplyFilters.
                FileCountText.Text = $"{totalRecordings} files found";
            });
        }
        /// <summary>
        /// Does nothing if the overlay element is null; HideLoader below does the same.
        /// </summary>
        private void ShowLoader()
        {
            if (LoadingOverlay != null) LoadingOverlay.Visibility = Visibility.Visible;
        }

        private void HideLoader()
        {
            if (LoadingOverlay != null) LoadingOverlay.Visibility = Visibility.Collapsed;
        }
        /// <summary>
        /// The collections are replaced, not cleared, so the grid must be rebound to the new page
        /// list before ApplyFilters fills it.
        /// </summary>
        private void InitializeData(SearchRecordingsRequest args)
        {
            // Initialize empty collections
            _allRecordings = new ObservableCollection<RecordingItem>();
            _filteredRecordings = new ObservableCollection<RecordingItem>();
            _pagedRecordings = new ObservableCollection<RecordingItem>();

            // Bind to UI
            ResultsDataGrid.ItemsSource = _pagedRecordings;

            // Apply initial filters
            ApplyFilters();
        }
       
        
        /// <summary>
        /// Clamps the page into 1..totalPages and copies that slice into the bound page list; with
        /// 45 rows, a request for page 5 becomes page 3, which skips 40 rows and shows rows 41 to
        /// 45.
        /// </summary>
        private void RefreshPage(int page)
        {
            if (_filteredRecordings == null) return;

            int total = _filteredRecordings.Count;
            // An empty list still counts as one page, so the page becomes 1 and the grid is
            // emptied.
            int totalPages = Math.Max(1, (int)Math.Ceiling(total / (double)_pageSize));

            _currentPage = Math.Max(1, Math.Min(page, totalPages));
            // Clearing the bound collection before refilling it updates the grid in place, so
            // ItemsSource does not need to change.
            _pagedRecordings.Clear();

            foreach (var item in _filteredRecordings
                .Skip((_currentPage - 1) * _pageSize)
                .Take(_pageSize))
                _pagedRecordings.Add(item);

            UpdateUI();
        }
        #region Loading saved devices inside calling method.

        private async void LoadSavedDevices()
        {
            try
            {
                var json = Settings.Default.DeviceData;
                if (string.IsNullOrWhiteSpace(json)) return;

                var all = JsonSerializer.Deserialize<List<DeviceInfo>>(json);
                if (all == null) return;


            }
            catch (Exception ex)
            {
                _logger.LogError("Failed to load saved devices:\n", ex);
            }
        }

        private async void LoadRecordings(SearchRecordingsRequest args)
        {
            try
            {
                // 1) Load saved devices
                var json = Settings.Default.DeviceData;
                if (string.IsNullOrWhiteSpace(json)) return;

                var allDevices = JsonSerializer.Deserialize<List<DeviceInfo>>(json);
                if (allDevices == null || args.deviceIds == null || args.deviceIds.Count == 0) return;

                // 2) Intersect requested vs. available
                var selectedDevices = allDevices.Where(d => args.deviceIds.Contains(d.Ip)).ToList();
                if (selectedDevices.Count == 0) return;

                // 3) Determine channels
                var selectedChannels =
                    (args.Channel != null && args.Channel.Any())
                        ? args.Channel.Distinct().ToList()
                        : new List<int> { 0 }; // 0-based default = all

                // 4) Fetch per device + per channel
                foreach (var device in selectedDevices)
                {
                    try
                    {
                        _svc.Login(device.Ip, device.Username, device.Password);
                        var (salt, msg) = await _upgrade.ConnectAndGetSaltAsync(device.Ip, device.Username, device.Password);
                        if (string.IsNullOrEmpty(salt))
                        {
                            MessageBox.Show(msg ?? "");
                            continue;
                        }

                        foreach (var ch in selectedChannels)
                        {
                            var perChannelArgs = new SearchRecordingsRequest
                            {
                                Channel = new List<int> { ch },
                                BeginTime = args.BeginTime,
                                EndTime = args.EndTime,
                                ReqType = args.ReqType
                            };

                            var segments = _svc.SearchRecordings(device.Ip, perChannelArgs);
                            if (segments != null)
                            {
                                foreach (var seg in segments)
                                {
                                    _allRecordings.Add(new RecordingItem
                                    {
                                        Id = $"{device.Ip}-{ch}",
                                        Status = "Ready",
                                        StartTime = seg.BeginTime,
                                        EndTime = seg.EndTime,
                                        Size = seg.FileLengthBytes.HasValue ? FormatSize(seg.FileLengthBytes.Value) : "Unknown",
                                        FileName = seg.FileName,
                                        SizeBytes = seg.FileLengthBytes ?? 0
                                    });
                                }
                            }
                        }
                    }
                    catch (Exception deviceEx)
                    {
                        MessageBox.Show($"Failed to process device {device.Ip}:\n{deviceEx.Message}",
                            "Device Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to load saved devices:\n{ex.Message}",
                    "Load Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                _logger.LogError("Failed to load saved devices:\n", ex);
            }

            ApplyFilters();
        }
        #endregion

        /// <summary>
        /// Public method to set recordings data
        /// </summary>
        public void SetRecordings(List<RecordingItem> recordings)
        {
            _allRecordings.Clear();
            foreach (var recording in recordings)
            {
                _allRecordings.Add(recording);
            }

            ApplyFilters();
        }




        #region Filtering & Paging

        /// <summary>
        /// Copies every row of _allRecordings, in order, into _filteredRecordings and returns to
        /// page 1. Selection counts, paging and the batch actions all read the filtered list.
        /// </summary>
        private void ApplyFilters()
        {
            // Clear the destination collection
            _filteredRecordings.Clear();

            // Rebuild from the full list
            foreach (var item in _allRecordings.AsEnumerable())
            {
                _filteredRecordings.Add(item);
            }

            // Always returns to page 1, so any rebuild drops the user's current page.
            RefreshPage(1);
        }

       

        /// <summary>
        /// Counts selected rows across the whole filtered list, not just the visible page. With 45
        /// rows, 3 selected and page 2, it shows "45 files • 3 selected", "Download (3)" and "Page
        /// 2 / 3", and both paging buttons are enabled.
        /// </summary>
        private void UpdateUI()
        {
            int count = _filteredRecordings?.Count ?? 0;
            // The batch Play and Download buttons below are enabled only when this count is at
            // least one.
            int selected = _filteredRecordings?.Count(r => r.IsSelected) ?? 0;
            int totalPages = Math.Max(1, (int)Math.Ceiling(count / (double)_pageSize));

            FileCountText.Text = $"{count} files found";
            FooterInfoText.Text = $"{count} files • {selected} selected";
            if (DownloadLabelText != null)
                DownloadLabelText.Text = selected > 0 ? $"Download ({selected})" : "Download";

            PlaySelectedButton.IsEnabled = selected > 0;
            DownloadSelectedButton.IsEnabled = selected > 0;

            if (PageInfoText != null)
                PageInfoText.Text = $"Page {_currentPage} / {totalPages}";
            if (PrevPageButton != null)
                PrevPageButton.IsEnabled = _currentPage > 1;
            if (NextPageButton != null)
                NextPageButton.IsEnabled = _currentPage < totalPages;
        }

        #endregion

        /// <summary>
        /// Picks the largest unit whose power of 1024 fits in the byte count, capped at TB, and
        /// rounds to two decimals. 1536 bytes gives log1024 ≈ 1.06, so order 1 and "1.5 KB";
        /// 5,000,000 bytes gives order 2 and "4.77 MB". Zero or negative input gives "0 B".
        /// </summary>
        private string FormatSize(long bytes)
        {
            string[] sizes = { "B", "KB", "MB", "GB", "TB" };
            if (bytes <= 0) return "0 B";
            int order = (int)Math.Floor(Math.Log(bytes) / Math.Log(1024));
            // Values of 1024^5 bytes and above stay in TB instead of indexing past the array.
            order = Math.Min(order, sizes.Length - 1);
            double size = bytes / Math.Pow(1024, order);
            return $"{Math.Round(size, 2)} {sizes[order]}";
        }

        #region Event Handlers

        private void Background_Click(object sender, MouseButtonEventArgs e)
        {
            // Closes only when the click landed on the background element itself, not on a child
            // inside it.
            if (e.Source == sender)
            {
                Close();
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// The null check covers events raised during InitializeComponent, before the constructor
        /// creates the collections; each change rebuilds the list and returns to page 1.
        /// </summary>
        private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_allRecordings != null)
                ApplyFilters();
        }

        /// <summary>
        /// The same guard and page-1 reset as the search box handler.
        /// </summary>
        private void FilterComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_allRecordings != null)
                ApplyFilters();
        }

        /// <summary>
        /// Sets every row on the current page to the master box state; rows on other pages keep
        /// their selection, and UpdateUI still counts them.
        /// </summary>
        private void MasterCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            bool check = MasterCheckBox.IsChecked == true;

            // Apply only to visible page
            foreach (var item in _pagedRecordings)
                item.IsSelected = check;

            // Redraws the rows so their check boxes show the new IsSelected values.
            ResultsDataGrid.Items.Refresh();
            UpdateUI();
        }

        private void PrevPageButton_Click(object sender, RoutedEventArgs e)
        {

            // RefreshPage clamps the target, so Previous on page 1 stays on page 1.
            RefreshPage(_currentPage - 1);
        }

        private void NextPageButton_Click(object sender, RoutedEventArgs e)
        {

            // Next on the last page stays there for the same reason.
            RefreshPage(_currentPage + 1);
        }

        private void RowCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            UpdateUI();
        }

        private void ResultsDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateUI();
        }

        /// <summary>
        /// Builds one playback request from the clicked row and closes the dialog with DialogResult
        /// true for the caller.
        /// </summary>
        private void PlayButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.DataContext is RecordingItem item)
            {
                // 1. Extract deviceId from Id ("deviceIp-Channel")
                var parts = item.Id.Split('-');
                // The device id is the text before the first '-', matching the "<ip>-<channel>" Id
                // built during the search.
                var deviceId = parts[0];

                // 2. Determine which channel it belongs to (1-based)
                int channel = item.Channel;

                // 3. Set properties for playback window
                SelectedDeviceId = deviceId;
                // Channel 4 in the row becomes SDK channel 3; a channel of 0 or less maps to 0.
                SelectedPlaybackRequest = new PlaybackRequest
                {
                    FileName = "", // but not used for historical
                    BeginTime = item.StartTime,
                    EndTime = item.EndTime,
                    Channel = channel > 0 ? channel - 1 : 0,     // 0-based channel; 0 or less maps to 0
                    StreamType = 0     // main stream
                };

                DialogResult = true;
                Close();
            }
        }

        /// <summary>
        /// The IsDownloading check ignores repeat clicks while the row's download runs. Errors
        /// thrown before StartDownloadForItemAsync enters its own try block, such as folder lookup
        /// or creation, land here and mark the row Failed.
        /// </summary>
        private async void DownloadButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is RecordingItem item)
            {
                if (item.IsDownloading) return;
                try
                {
                    await StartDownloadForItemAsync(item);
                }
                catch (Exception ex)
                {
                    item.Status = "Failed";
                    item.IsDownloading = false;
                    _logger?.LogError("Download failed", ex);
                }
            }
        }
        /// <summary>
        /// A handle of 0 means the SDK download never started, so only the row is reset. Otherwise
        /// the poll's token is cancelled and the SDK is asked to stop.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is RecordingItem item)
            {
                // Cancel polling
                if (item.DownloadHandle != 0 && _ctsByHandle.TryGetValue(item.DownloadHandle, out var cts))
                    cts.Cancel();

                // Tell SDK to stop (if API exists)
                if (item.DownloadHandle != 0)
                {
                    // Errors from the SDK stop call are swallowed, so the row is still reset
                    // below.
                    try { _svc.StopDownload(item.DownloadHandle); } catch { /* ignore */ }
                }

                // Reset UI
                item.IsDownloading = false;
                // Progress 0 lets the batch download include this row again, since it skips rows
                // with progress above zero.
                item.Status = "Canceled";
                item.Progress = 0;
                ResultsDataGrid.Items.Refresh();
                UpdateUI();
            }
        }
        /// <summary>
        /// Reads the SDK progress on a worker thread every msInterval milliseconds and pushes it to
        /// the row on the dispatcher. It stops at 100%, after a long run at 99%, when IsDownloading
        /// turns false or when the token is cancelled. Cancellation sets the row to Canceled; any
        /// other exception sets it to Failed.
        /// </summary>
        private async Task PollProgressAsync(RecordingItem item, CancellationToken token, int msInterval = 500)
        {
            try
            {
                int stableTicks = 0;
                // Intervals under 100 ms are raised to 100.
                if (msInterval < 100) msInterval = 100;

                // The loop also stops when CancelButton_Click clears IsDownloading, even without a
                // cancelled token.
                while (item.IsDownloading && !token.IsCancellationRequested)
                {
                    // ConfigureAwait(false) leaves the rest of the loop on a pool thread, which is
                    // why each row update goes through the dispatcher.
                    int pct = await Task.Run(() => _svc.GetDownloadProgress(item.DownloadHandle), token).ConfigureAwait(false);

                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        item.Progress = pct;
                        // 0 or below shows "Starting…", 1 to 99 shows "Downloading…", and 100 or
                        // more shows "Completed".
                        item.Status = pct >= 100 ? "Completed" : (pct >= 1 ? "Downloading…" : "Starting…");
                        ResultsDataGrid.Items.Refresh();
                    });

                    if (pct >= 100)
                    {
                        await Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            item.IsDownloading = false;
                        });
                        break;
                    }

                    // A download that stays at 99% for more than 60 polls is treated as finished
                    stableTicks = pct >= 99 ? stableTicks + 1 : 0;
                    // With the default 500 ms interval, 61 polls at 99% take about 30 seconds
                    // before the row is forced to 100% and Completed.
                    if (stableTicks > 60)
                    {
                        await Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            item.Progress = 100;
                            item.Status = "Completed";
                            item.IsDownloading = false;
                        });
                        break;
                    }

                    // Cancelling the token during this delay throws OperationCanceledException,
                    // which the handler below turns into Canceled.
                    await Task.Delay(msInterval, token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    item.IsDownloading = false;
                    item.Status = "Canceled";
                    ResultsDataGrid.Items.Refresh();
                });
            }
            catch
            {
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    item.IsDownloading = false;
                    item.Status = "Failed";
                    ResultsDataGrid.Items.Refresh();
                });
            }
        }
        /// <summary>
        /// Picks a target folder and builds a file name, registers the row with DownloadManager,
        /// then starts the SDK download and polls it. The global entry gets the token source,
        /// handle, progress and status. The row ends as Completed, Canceled or Failed, and the
        /// finally block unhooks the mirror and disposes the token source.
        /// </summary>
        private async Task StartDownloadForItemAsync(RecordingItem item)
        {
            // 1) First registration from DB
            var reg = DeviceDbService.GetAllRegistrations().FirstOrDefault();

            // 2) Choose target folder
            string targetDir = string.Empty;
            // A null path uses the executable's folder. A blank path, or one naming a folder that
            // does not exist, uses GetDownloadsPath. An existing folder is used as is.
            if(reg?.PlayBacksystemPath!= null)
            {
                targetDir = !string.IsNullOrWhiteSpace(reg?.PlayBacksystemPath) &&
                        System.IO.Directory.Exists(reg.PlayBacksystemPath)
                        ? reg.PlayBacksystemPath
                        : GetDownloadsPath();
            }
            else
            {
                targetDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            }
           

            // Determine extension to save with
            string ext = reg?.VideoFileFormat ?? ".avi";
            // A registration with a blank format also falls back to ".avi".
            if (string.IsNullOrWhiteSpace(ext)) ext = ".avi";
            // Does nothing when the folder already exists.
            System.IO.Directory.CreateDirectory(targetDir);

            // Make an h264 file name (with ext)

            var safeFileName = System.Text.RegularExpressions.Regex.Replace(
                            $"{item.Id}_{item.StartTime}_{item.EndTime}", @"[<>:""/\\|?*\s]", "_");
      
            string h264Path = System.IO.Path.Combine(targetDir, safeFileName + ext);

            item.FileName = safeFileName + ext;
            // OutputPath is h264Path, the file the SDK is told to write.
            item.OutputPath = h264Path;

            // Converts the row's 1-based channel for the SDK: 3 becomes 2, and 0 or less becomes
            // 0.
            int ch = item.Channel > 0 ? item.Channel - 1 : 0;
            string deviceIp = item.Id.Split('-')[0];
            // The returned entry receives the token source, SDK handle, progress and status set
            // below.
            var globalEntry = DownloadManager.Register(item.Id, item.FileName, deviceIp);
            // 3) Prepare request (download H264 first)
            var req = new DownloadRequest
            {
                deviceId = deviceIp,
                FileName = safeFileName + ".h264",
                Channel = ch,
                BeginTime = item.StartTime,
                EndTime = item.EndTime,
                OutputPath = h264Path
            };

            // The row is marked busy before the first await, so the button handler's IsDownloading
            // check blocks a second start while the SDK call runs.
            item.Status = "Starting…";
            item.Progress = 0;
            item.IsDownloading = true;

            // Declared outside try so the finally block can unhook the handler and dispose the
            // source on every path.
            CancellationTokenSource cts = null;
            System.ComponentModel.PropertyChangedEventHandler mirror = null;

            try
            {
                // 4) Start download
                var result = await _svc.StartDownloadAsync(devId: deviceIp, req: req).ConfigureAwait(false);
                var handle = result.DownloadHandle;

                // A zero handle is turned into an exception, so the general catch marks the row
                // and global entry Failed.
                if (handle == 0)
                    throw new InvalidOperationException("Service returned invalid download handle (0).");

                item.DownloadHandle = handle;

                // 5) Progress poll
                cts = new CancellationTokenSource();
                // Registered before polling starts, so the row's Cancel button can find the token
                // by handle.
                _ctsByHandle[handle] = cts;
                globalEntry.Cts = cts;
                globalEntry.SdkHandle = handle;
                // Mirrors the row's Progress and Status into the global entry on every change,
                // until finally removes it.
                mirror = (s, e) =>
                {
                    if (e.PropertyName == nameof(item.Progress))
                        globalEntry.Progress = item.Progress;
                    if (e.PropertyName == nameof(item.Status))
                        globalEntry.Status = item.Status;
                };
                item.PropertyChanged += mirror;
                // Returns only after the download ends; the polling loop sets the row's final
                // Progress and Status.
                await PollProgressAsync(item, cts.Token).ConfigureAwait(false);
                // Polling catches its own cancellation, so it is raised again here for the
                // Canceled branch below.
                cts.Token.ThrowIfCancellationRequested();

                // Any return from polling below 100 without cancellation or failure is shown as
                // Completed.
                if (item.Progress < 100 && !cts.IsCancellationRequested && item.Status != "Failed")
                {
                    // Row and global entry are set together on the UI thread, since this code may
                    // be on a pool thread after ConfigureAwait(false).
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        item.Progress = 100;
                        item.Status = "Completed";
                        globalEntry.Progress = 100;
                        globalEntry.Status = "Completed";
                    });
                }
            }
            catch (OperationCanceledException)
            {
                // The partly written output file is deleted on cancel; delete errors are
                // swallowed.
                item.Status = "Canceled";
                globalEntry.Status = "Canceled";
                try { if (System.IO.File.Exists(h264Path)) System.IO.File.Delete(h264Path); } catch { /* ignore */ }
               
            }
            catch (Exception ex)
            {
                item.Status = "Failed";
                globalEntry.Status = "Failed";
                _logger?.LogError("Download failed", ex);
               
            }
            finally
            {
                // Runs on every path: it clears the busy flag and stops mirroring, then drops and
                // disposes the handle's token source so a later download can reuse the row.
                item.IsDownloading = false;
                item.PropertyChanged -= mirror;
                if (item.DownloadHandle != 0 && _ctsByHandle.TryRemove(item.DownloadHandle, out var registeredCts))
                    registeredCts.Dispose();
                cts?.Dispose();
            }
        }

        #region Download folder management logic using path got from registration.
        /// <summary>
        /// Uses the same three-way choice as the download code: an existing registered folder is
        /// used, a blank or missing one falls back to a shell known folder, and no path falls back
        /// to the executable's folder.
        /// </summary>
        public static string GetDownloadsPath()
        {
            // First registration from DB
            var reg = DeviceDbService.GetAllRegistrations().FirstOrDefault();

            // prefer Registration.playbackSystemPath
            if (reg?.PlayBacksystemPath != null)
            {
                if (string.IsNullOrWhiteSpace(reg?.PlayBacksystemPath) || !Directory.Exists(reg.PlayBacksystemPath))
                {
                    // Asks shell32 for the known folder identified by this GUID, with no flags and
                    // the current user's token.
                    return SHGetKnownFolderPath(new Guid("374DE290-123F-4565-9164-39C4925E467B"), 0); //Get path from system directory.
                }
                return reg.PlayBacksystemPath;
            }
            return Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
        }
        /// <summary>
        /// The wrapper below discards this call's HRESULT and returns only the out path.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHGetKnownFolderPath(
            [MarshalAs(UnmanagedType.LPStruct)] Guid rfid,
            uint dwFlags,
            IntPtr hToken,
            out string pszPath);

        private static string SHGetKnownFolderPath(Guid guid, uint flags)
        {
            SHGetKnownFolderPath(guid, flags, IntPtr.Zero, out string path);
            return path;
        }
        #endregion
        /// <summary>
        /// Builds one playback request per checked row across all filtered pages and returns them
        /// to the caller by closing with DialogResult true. Rows whose Id has no '-' are skipped;
        /// if none remain, the dialog stays open with an error.
        /// </summary>
        private void PlaySelected_Click(object sender, RoutedEventArgs e)
        {
            var selected = _filteredRecordings.Where(r => r.IsSelected).ToList();

            if (selected.Count == 0)
            {
                MessageBox.Show("Please select at least one recording to play.",
                                "No Selection",
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);
                return;
            }

            //.. Clear previous results
            SelectedPlaybackRequests.Clear();
            SelectedDeviceIds.Clear();

            //.. Loop through all selected items
            foreach (var item in selected)
            {
                var parts = item.Id.Split('-');
                // Skipped rows add nothing to either list, so the two lists stay the same length.
                if (parts.Length < 2)
                    continue;

                var deviceId = parts[0];
                int channel = item.Channel; // already 1-based

                var playbackReq = new PlaybackRequest
                {
                    FileName = "",
                    BeginTime = item.StartTime,
                    EndTime = item.EndTime,
                    Channel = channel > 0 ? channel - 1 : 0, // 0-based for the SDK; 0 or less maps to 0
                    StreamType = 0 // main stream
                };

                // Collect them all for caller
                SelectedDeviceIds.Add(deviceId);
                SelectedPlaybackRequests.Add(playbackReq);
            }

            // Reached only when every checked row was skipped.
            if (SelectedPlaybackRequests.Count == 0)
            {
                MessageBox.Show("Could not build playback requests from the selected items.",
                                "Error",
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
                return;
            }

            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Starts downloads for checked rows across all filtered pages, one after another, awaiting
        /// each to completion before the next.
        /// </summary>
        private async void DownloadSelected_Click(object sender, RoutedEventArgs e)
        {
            var selected = _filteredRecordings.Where(r => r.IsSelected).ToList();
            if (selected.Count == 0)
            {
                MessageBox.Show(
                    "Please select at least one recording to download.",
                    "No Selection",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            int started = 0, skipped = 0, failed = 0;

            // Sequential (simple & predictable)
            foreach (var item in selected)
            {
                // Rows already downloading or with any progress are skipped, so Completed rows at
                // 100 are not restarted, while Canceled rows reset to 0 can run again.
                if (item.IsDownloading || item.Progress > 0) { skipped++; continue; }

                // Each slot is released in finally, so a failed download never leaves the limiter
                // short.
                await _batchLimiter.WaitAsync();
                try
                {
                    await StartDownloadForItemAsync(item);
                    started++;
                }
                catch
                {
                    // Catches errors thrown before StartDownloadForItemAsync reaches its own try
                    // block and marks the row Failed.
                    item.IsDownloading = false;
                    item.Status = "Failed";
                    failed++;
                }
                finally
                {
                    _batchLimiter.Release();
                }
            }
        }
        #endregion

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is only valid while the left button is down, hence the state check.
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        /// <summary>
        /// On Enter, a number jumps to that page, clamped by RefreshPage: "99" with 3 pages shows
        /// page 3. Text that is not a number changes nothing. The box is cleared either way, and
        /// focus moves to the next control.
        /// </summary>
        private void JumpPageBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                if (int.TryParse(JumpPageBox.Text, out int targetPage))
                {
                    RefreshPage(targetPage);
                }
                JumpPageBox.Clear();
                JumpPageBox.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
        }
    }
}
