/*
 * Identifies one channel by its device's IP address and channel number.
 */
namespace RenraTo
{
    public class SelectedChannelRef
    {
        public string DeviceIp { get; set; } = "";
        public int Channel { get; set; }
    }
}
