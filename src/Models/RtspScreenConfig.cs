namespace RenraTo.Models
{
    /// <summary>
    /// One saved set of RTSP addresses for the four screens. A screen left empty is null.
    /// </summary>
    public class RtspScreenConfig
    {
        public long Id { get; set; }
        public string? Screen1 { get; set; }
        public string? Screen2 { get; set; }
        public string? Screen3 { get; set; }
        public string? Screen4 { get; set; }
        public string? SavedAt { get; set; }     // UTC, round-trip format
    }
}
