namespace RenraTo.Models
{
    /// <summary>
    /// MsgId, Param1-3, Str and LParam keep raw callback values. Percent, Completed and Success
    /// stay null when unknown.
    /// </summary>
    public sealed class UpgradeProgress
    {
        public int Seq { get; set; }            // correlation to UpgradeStartResponse.Seq
        public string DevId { get; set; }
        public int MsgId { get; set; }
        public int Param1 { get; set; }
        public int Param2 { get; set; }
        public int Param3 { get; set; }
        public string Str { get; set; }
        public long LParam { get; set; }
        public int NSeqFromSdk { get; set; }    // SDK's internal sequence, for reference
        /// <summary>
        /// Milliseconds since the Unix epoch.
        /// </summary>
        public long TimestampUnixMs { get; set; }

        // Normalized helpers
        public int? Percent { get; set; }       // 0..100 if known
        public bool? Completed { get; set; }    // true when done
        public bool? Success { get; set; }      // true on success, false on error, null unknown
    }
}
