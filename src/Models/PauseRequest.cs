/*
 * Identifies a playback session by device and handle, with a pause flag.
 */
namespace RenraTo.Models
{
    public class PauseRequest
    {
        public string deviceId { get; set; }
        public long PlaybackHandle { get; set; }
        public bool Pause { get; set; }
    }
}
