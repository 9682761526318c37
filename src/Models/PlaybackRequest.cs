/*
 * Describes a recording to play back: channel, stream type, a time window as formatted strings,
 * plus a file name.
 */
namespace RenraTo.Models
{
    public class PlaybackRequest
    {
        public int Channel { get; set; }
        public int StreamType { get; set; }      // 0=main, 1/2=sub
        public string BeginTime { get; set; }    // "yyyy-MM-dd HH:mm:ss"
        public string EndTime { get; set; }      // "yyyy-MM-dd HH:mm:ss"
        public string FileName { get; set; }
    }

}
