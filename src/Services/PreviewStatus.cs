/*
 * Holds one snapshot of a preview handle's state, which FfplayPreviewService.GetStatus builds anew
 * on each call.
 */
using System;

namespace RenraTo.Services
{
    public sealed class PreviewStatus
    {
        public long Handle { get; set; }
        public bool FfplayAlive { get; set; }
        public long BytesPushed { get; set; }
        public string? Codec { get; set; }
        public int? Fps { get; set; }
        public DateTime? StartedUtc { get; set; }
        /// <summary>
        /// Stays null unless half a second has passed since the handle's previous kbps sample.
        /// </summary>
        public double? Kbps { get; set; }
    }
}
