namespace RenraTo.Models
{
    /// <summary>
    /// One channel of a recorder as its channel list reports it. Index is 0-based.
    /// </summary>
    public class DisabledChannelDto
    {
        public int Index { get; set; }
        public bool Recording { get; set; }
        public bool VideoLoss { get; set; }
        public int BitrateKbps { get; set; }
    }
}
