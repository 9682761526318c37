/*
 * Holds a start and an end time as two settable DateTime properties.
 */
using System;

namespace RenraTo.Controls
{
    public sealed class RecordingSpan
    {
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
    }
}
