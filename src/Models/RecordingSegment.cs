namespace RenraTo.Models
{
    /// <summary>
    /// StreamType is a string here but an int in PlaybackRequest. All size fields are optional.
    /// </summary>
    public class RecordingSegment
    {
        public int Channel { get; set; }
        public string BeginTime { get; set; }        // TG start "yyyy-MM-dd HH:mm:ss"
        public string EndTime { get; set; }        // TG end "yyyy-MM-dd HH:mm:ss"
        public string StreamType { get; set; }
        public string FileName { get; set; }

        public double? FileLengthMB { get; set; }     // size in MB
        public string FileLengthHuman { get; set; }     // e.g. "25.39 GB"
        /// <summary>
        /// Nullable, so an unknown size stays null instead of 0.
        /// </summary>
        public long? FileLengthBytes { get; set; }     // raw bytes
        public string FileLengthHex { get; set; }     // e.g. "0x1581BA1B"
                                                      // For harddisk1/harddisk2-1 style paths:
        public int? DiskNo { get; set; }           // e.g., 1 for harddisk1
        public int? SerialNo { get; set; }
    }
}
