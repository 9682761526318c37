using System.ComponentModel;

namespace RenraTo.Models
{
    /// <summary>
    /// Only IsSelected raises PropertyChanged. Setting any other property after binding will not
    /// refresh the grid until it is rebound.
    /// </summary>
    public class DeviceGridRow : INotifyPropertyChanged
    {
        // Database ID
        public long? Id { get; set; }

        // Device info
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // The equality guard raises no event when the value is unchanged, so repeated
                // checkbox writes do not set off redundant binding updates.
                if (_isSelected != value)
                {
                    _isSelected = value;
                    // The field is assigned before the event fires, so handlers that read
                    // IsSelected see the new value.
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
                }
            }
        }
        private bool _isSelected;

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
        public string HostName { get; set; }          // Device hostname
        public string BuildDate { get; set; }         // Build date
        public int? ChannelNum { get; set; }          // Number of channels
        public string RecordStorage { get; set; }     // Recording storage path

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
        public string LoginType { get; set; }         // Login type
        public string ProductSeries { get; set; }     // Product series
        public string DeviceName { get; set; }        // Device name
        public string Remarks { get; set; }           // Notes/Remarks

        // Status fields
        public string ConnectedStatus { get; set; }   // Connection status
        /// <summary>
        /// This is a plain string here, while DeviceRow raises change notification for PswdStatus.
        /// </summary>
        public string PswdStatus { get; set; }        // Password status
        public string RecordStatus { get; set; }      // Recording status
        public string VideoLossStatus { get; set; }   // Video loss status

        /// <summary>
        /// Plain auto-property with no notification. Changing it after binding leaves the displayed
        /// online state stale.
        /// </summary>
        public bool IsOnline { get; set; }  // Online/Offline status

        // 🔁 Notify UI for two-way binding
        public event PropertyChangedEventHandler PropertyChanged; 
    }
} // namespace
