namespace RenraTo.Models
{
    public class DownloadRequest
    {
        public string deviceId { get; set; }  // device identifier
        public int Channel { get; set; }      // start channel
        public string FileName { get; set; }  // file name
        /// <summary>
        /// Empty-string defaults keep these non-null unless null is assigned explicitly.
        /// </summary>
        public string BeginTime { get; set; } = "";  // start time
        public string EndTime { get; set; } = "";   // end time
        public string OutputPath { get; set; } = ""; // output path
        /// <summary>
        /// The internal setter lets only this assembly assign it. Outside callers can read it only.
        /// </summary>
        public int StreamType { get; internal set; }
    }
}
