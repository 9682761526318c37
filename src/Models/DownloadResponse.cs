/*
 * Holds the handle and output path returned when a download starts, and a status snapshot tying
 * that handle to progress and what exists on disk.
 */
using System;

namespace RenraTo.Models
{
    public class DownloadResponse
    {
        public string DeviceId { get; set; }
        public long DownloadHandle { get; set; }
        public string OutputPath { get; set; }
    }
    public class DownloadStatus
    {
        public long Handle { get; set; }
        public int Progress { get; set; }          // download progress
        public string OutputPath { get; set; }
        public bool FileExists { get; set; }
        public long BytesWritten { get; set; }     // actual file size detected
        public DateTime? LastWriteUtc { get; set; }
    }
}
