namespace RenraTo.Models
{
    /// <summary>
    /// No INotifyPropertyChanged. Changes made after binding, including IsSelected, do not refresh
    /// the UI.
    /// </summary>
    public class NvrDvrRow
    {
        // ==================== Database ID ====================
        public long? Id { get; set; }                      // Unique device ID

        // ==================== Device Info ====================
        public string Ip { get; set; }               // IP address
        /// <summary>
        /// String here, unlike the int? ChannelNum in the device row models.
        /// </summary>
        public string ChannelCount { get; set; }     // Number of channels
        public string ChannelName { get; set; }      // Channel name
        public string RecordStatus { get; set; }     // Recording status
        public string VideoLossStatus { get; set; }  // Video loss status
        public string ConnectedStatus { get; set; }  // Connection status
        public string Remarks { get; set; }          // Notes or remarks

        // ==================== UI ====================
        public bool IsSelected { get; set; }         // Checkbox select flag
    }
}
