/*
 * Targets a playback session by handle with a time to jump to.
 */
namespace RenraTo.Models
{
    public class SeekRequest
    {
        public long PlaybackHandle { get; set; }
        public string TargetTime { get; set; } // "yyyy-MM-dd HH:mm:ss"
    }
}
