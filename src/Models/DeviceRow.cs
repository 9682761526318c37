using System.ComponentModel;
using RenraTo.Models;

namespace RenraTo.Models
{
    /// <summary>
    /// IsSelected, IsOnline, StatusText, IsPasswordSecure and PswdStatus notify the UI. The rest
    /// are plain properties. Id is a string here but long? in DeviceGridRow.
    /// </summary>
    public class DeviceRow : INotifyPropertyChanged
    {
        // Database ID
        public string Id { get; set; }

        // Device info
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // An unchanged value raises nothing, so bindings that write back the same value
                // cannot loop.
                if (_isSelected != value)
                {
                    _isSelected = value;
                    // The field is set before the notification, so handlers reading the property
                    // get the new value.
                    OnPropertyChanged(nameof(IsSelected));
                }
            }
        }
        private bool _isSelected;

        public bool IsOnline
        {
            get => _isOnline;
            set
            {
                if (_isOnline != value)
                {
                    _isOnline = value;
                    OnPropertyChanged(nameof(IsOnline));
                }
            }
        }
        private bool _isOnline;

        public string StatusText
        {
            get => _statusText;
            set
            {
                // String != compares by value, so assigning an equal string does not raise an
                // event.
                if (_statusText != value)
                {
                    _statusText = value;
                    OnPropertyChanged(nameof(StatusText));
                }
            }
        }
        private string _statusText;

        public bool IsPasswordSecure
        {
            get => _isPasswordSecure;
            set
            {
                if (_isPasswordSecure != value)
                {
                    _isPasswordSecure = value;
                    OnPropertyChanged(nameof(IsPasswordSecure));
                }
            }
        }
        private bool _isPasswordSecure;

        public string PswdStatus
        {
            get => _passwordStatusText;
            set
            {
                if (_passwordStatusText != value)
                {
                    _passwordStatusText = value;
                    OnPropertyChanged(nameof(PswdStatus));
                }
            }
        }
        /// <summary>
        /// Starts as "" so PswdStatus is never null before first assignment, unlike StatusText,
        /// which starts null.
        /// </summary>
        private string _passwordStatusText = "";
        public string Ip { get; set; }                // IP address
        public string UserName { get; set; }          // Login username
        public string Password { get; set; }          // Login password
        public string GroupName { get; set; }         // Device group name
        public string Model { get; set; }             // Device model
        public string Mac { get; set; }               // MAC address
        public string DeviceId { get; set; }          // Unique device ID
        public string Firmware { get; set; }          // Firmware version
        public int? TcpPort { get; set; }             // TCP port
        public string Manufacturer { get; set; }      // Manufacturer name
        public string Remarks { get; set; }           // Notes/Remarks
        public string RecordStorage { get; set; }     // Recording storage path
        public string HostName { get; set; }          // Device hostname
        public string BuildDate { get; set; }         // Build date
        public int? ChannelNum { get; set; }          // Number of channels

        // Network info
        public string Gateway { get; set; }           // Gateway IP
        public string SubnetMask { get; set; }        // Subnet mask
        public int? HttpPort { get; set; }            // HTTP port
        public int? UdpPort { get; set; }             // UDP port
        public int? SslPort { get; set; }             // SSL port

        // Additional info
        public string MonMode { get; set; }           // Monitor mode
        public int? DeviceType { get; set; }          // Device type
        public bool? RequiresPassword { get; set; }   // Password protection
        public string OtherFunction { get; set; }     // Other function
        public string ProductId { get; set; }         // Product ID
        public string Serial { get; set; }            // Serial number

        // Status fields
        public string ConnectedStatus { get; set; }   // Connection status
        public string RecordStatus { get; set; }      // Recording status
        public string VideoLossStatus { get; set; }   // Video loss status

        public string LoginType { get; set; }         // Login type
        public string ProductSeries { get; set; }     // Product series type
        public string DeviceName { get; set; }        // Display name for device

        // 🔁 Notify UI for two-way binding
        public event PropertyChangedEventHandler PropertyChanged;

        // Method to trigger UI updates when properties change
        protected void OnPropertyChanged(string name) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
