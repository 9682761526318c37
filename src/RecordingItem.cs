using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace RenraTo
{
    /// <summary>
    /// One row of search results. Every property raises PropertyChanged, so the grid follows
    /// changes made from the download workers as well as from the UI thread.
    /// </summary>
    public class RecordingItem : INotifyPropertyChanged
    {
        private string _id = "";
        private int _channel;
        private string _status = "";
        private string _startTime = "";
        private string _endTime = "";
        private string _size = "";
        private string _fileName = "";
        private long _sizeBytes;
        private bool _isSelected;
        private bool _isDownloading;
        private long _downloadHandle;
        private int _progress;
        private string _outputPath = "";

        public string Id { get => _id; set => Set(ref _id, value); }                    // "deviceIp-channel"
        public int Channel { get => _channel; set => Set(ref _channel, value); }         // 1-based
        public string Status { get => _status; set => Set(ref _status, value); }
        public string StartTime { get => _startTime; set => Set(ref _startTime, value); }
        public string EndTime { get => _endTime; set => Set(ref _endTime, value); }
        public string Size { get => _size; set => Set(ref _size, value); }             // human-readable
        public string FileName { get => _fileName; set => Set(ref _fileName, value); }
        public long SizeBytes { get => _sizeBytes; set => Set(ref _sizeBytes, value); }
        public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }
        public bool IsDownloading { get => _isDownloading; set => Set(ref _isDownloading, value); }
        public long DownloadHandle { get => _downloadHandle; set => Set(ref _downloadHandle, value); }
        public int Progress { get => _progress; set => Set(ref _progress, value); }
        public string OutputPath { get => _outputPath; set => Set(ref _outputPath, value); }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged on every assignment, even when the value is unchanged, and on
        /// whichever thread assigns. [CallerMemberName] fills in the name, so each property must
        /// call Set from its own setter for the grid to receive the right property name.
        /// </summary>
        private void Set<T>(ref T field, T value, [CallerMemberName] string name = "")
        {
            field = value;
            // The ?. reads the delegate once, so a handler removed on another thread between the
            // check and the call cannot cause a null dereference.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
