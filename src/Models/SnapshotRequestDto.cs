using System;
using System.Linq;

namespace RenraTo.Models
{
    /// <summary>
    /// Record with init-only members, so copies are made with "with" expressions and compare by
    /// value.
    /// </summary>
    public record SnapshotRequestDto
    {
        public int Channel { get; init; } = 0;         // server dev obj
        public string? SaveFile { get; init; }             // optional; server can ignore if using "path"
        public int Quality { get; init; } = 90;         // server dev obj
        public int Type { get; init; } = 0;             // server dev obj
        public string? ExtraJson { get; init; }          // optional; server can ignore if using "path"
        public string Return { get; init; } = "file";   // path or file
        public int TimeoutSec { get; init; } = 12;      // optional hint
    }

    /// <summary>
    /// Default timeout is 10 seconds, while SnapshotRequestDto defaults to 12.
    /// </summary>
    public record SnapshotPathRequest(int Channel = 0, int TimeoutSec = 10);
    /// <summary>
    /// Success and Code are reported separately. FilePath and ImageBytes may each be null depending
    /// on Return.
    /// </summary>
    public record SnapshotResultDto(
        bool Success,
        string? FilePath,        // if Return == "path" or SDK wrote to file
        byte[]? ImageBytes,      // if Return == "file" and base64 was provided
        string? RawJson,         // for debugging/logging
        int Code,                // mirrors "code" from SDK/bridge
        string? Error            // bridge no-throw error text
    );
}
