namespace RenraTo.Models
{
    /// <summary>
    /// Seq is the value that UpgradeProgress.Seq carries to tie progress back to this start.
    /// </summary>
    public sealed class UpgradeStartResponse
    {
        public string DevId { get; set; }
        public int Seq { get; set; }          // internal sequence
        public int SdkResult { get; set; }    // immediate SDK return
        public string Message { get; set; }   // status message
    }
}
