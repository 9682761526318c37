/*
 * Keeps one app-wide list of downloads that windows can bind to, and that list outlives any single
 * window. DownloadEntry holds each download's progress and status, and it raises change
 * notifications for them and for the flags derived from them. DownloadManager adds and removes
 * entries through the WPF dispatcher, so the shared collection is only changed on the UI thread.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace RenraTo
{
    public class DownloadEntry : INotifyPropertyChanged
    {
        private int _progress;
        private string _status;

        public string Id        { get; set; }
        public string FileName  { get; set; }
        public string DeviceId  { get; set; }

        public System.Threading.CancellationTokenSource Cts     { get; set; }
        public long                                     SdkHandle { get; set; }

        public int Progress
        {
            get => _progress;
            // Progress feeds ProgressText and all three state flags, so each of them is
            // re-announced; a binding to IsDone updates as soon as Progress reaches 100.
            set { _progress = value; OnPropertyChanged(nameof(Progress)); OnPropertyChanged(nameof(ProgressText)); OnPropertyChanged(nameof(IsActive)); OnPropertyChanged(nameof(IsDone)); OnPropertyChanged(nameof(IsFailed)); }
        }

        public string Status
        {
            get => _status;
            set { _status = value; OnPropertyChanged(nameof(Status)); OnPropertyChanged(nameof(IsActive)); OnPropertyChanged(nameof(IsDone)); OnPropertyChanged(nameof(IsFailed)); }
        }

        public string ProgressText => $"{Progress}%";
        /// <summary>
        /// Canceled downloads already fall under IsFailed. The flags can overlap: Progress 100 with
        /// Status "Failed" is both done and failed.
        /// </summary>
        public bool   IsActive     => !IsDone && !IsFailed && Status != "Canceled";
        public bool   IsDone       => Progress >= 100 || Status == "Completed";
        public bool   IsFailed     => Status == "Failed" || Status == "Canceled";

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    // Singleton store — one per app session.
    // Downloads live here so closing any window doesn't destroy them.
    public static class DownloadManager
    {
        public static ObservableCollection<DownloadEntry> Downloads { get; }
            = new ObservableCollection<DownloadEntry>();

        /// <summary>
        /// This is recomputed on each read, and an entry from Register is not counted until the
        /// dispatcher has run its queued add.
        /// </summary>
        public static int ActiveCount => Downloads.Count(d => d.IsActive);

        public static DownloadEntry Register(string id, string fileName, string deviceId)
        {
            var entry = new DownloadEntry
            {
                Id       = id,
                FileName = fileName,
                DeviceId = deviceId,
                Status   = "Starting…",
                Progress = 0
            };
            // The entry is returned before the queued add runs, so callers can start updating it
            // at once.
            Application.Current.Dispatcher.InvokeAsync(() => Downloads.Add(entry));
            return entry;
        }

        public static void ClearFinished()
        {
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // Finished entries are copied to a list first, because removing items from the
                // collection while enumerating it would throw.
                var done = Downloads.Where(d => d.IsDone || d.IsFailed).ToList();
                foreach (var d in done) Downloads.Remove(d);
            });
        }
    }
}
