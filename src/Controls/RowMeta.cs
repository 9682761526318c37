/*
 * Holds a read-only IP and channel pair, which ToString prints as Ip#Channel.
 */
namespace RenraTo.Controls
{
    public sealed class RowMeta
    {
        public string Ip { get; }
        public int Channel { get; }
        public RowMeta(string ip, int channel) { Ip = ip; Channel = channel; }
        public override string ToString() => $"{Ip}#{Channel}";
    }
}
