/*
 * Echoes the playback request fields with the device id, adding the handle that PauseRequest and
 * SeekRequest carry to name the session.
 */
namespace RenraTo.Models
{
    public class PlaybackResponse
    {
        public string DeviceId { get; set; }
        public int Channel { get; set; }
        public int StreamType { get; set; }
        public string BeginTime { get; set; }  // TG start
        public string EndTime { get; set; }    // TG end
        public string FileName { get; set; }
        public long PlaybackHandle { get; set; }  // available after session created
    }
}
