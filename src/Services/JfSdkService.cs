/*
 * Wraps a native SDK for video recording devices, reached through the XCloudSdk bindings. The
 * constructor initialises the SDK and registers OnSdkMessage as its one callback; the public
 * methods then log in to devices, search recordings, start and steer playback, download recordings
 * and take snapshots. Most requests get a sequence number from NextAwaitedSeq and then block in
 * WaitFor until OnSdkMessage completes the TaskCompletionSource kept under that number in
 * _pending. Downloads keep per-handle state in several concurrent dictionaries, which the callback
 * feeds with progress and, in streaming mode, with media bytes. Device calls need a prior Login,
 * because EnsureLogged rejects any id the HandleRegistry does not hold.
 */
using System;
using System.Collections.Concurrent;
using RenraTo.Models;
using RenraTo.Services;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace RenraTo.Services
{
    /// <summary>
    /// Construction initialises the native library and registers the callback. The _hUser value
    /// from that registration goes into every device request, download and file-play call. Dispose
    /// closes any streaming-download files and uninitialises the library; the finalizer does the
    /// same if Dispose was never called.
    /// </summary>
    public class JfSdkService : IDisposable
    {
        /// <summary>
        /// Audio state for one slot, with Volume starting at 85. _audioSlots keys these by int in a
        /// plain Dictionary rather than a concurrent one.
        /// </summary>
        private class AudioSlot { 
            public int Handle; 
            public bool Muted; 
            public int Volume = 85; 
        }

        /// <summary>
        /// Holds the user handle for each logged-in device id, plus the device and window behind
        /// each playback or download handle. Login, Logout, EnsureLogged and the playback and
        /// download methods read or update it.
        /// </summary>
        private readonly HandleRegistry _registry;
        /// <summary>
        /// Kept in a field so the delegate handed to native code stays reachable as long as this
        /// object lives. A delegate held only by a local could be garbage-collected while the SDK
        /// still calls it.
        /// </summary>
        private readonly XCloudSdk.XsdkMessageCallback _cb;
        /// <summary>
        /// Result of RegisterCallback. It is passed as the first argument of device, download and
        /// file-play calls and is also what Login returns.
        /// </summary>
        private int _hUser;
        private readonly ILoggingService _logger;

        /// <summary>
        /// Snapshot target path keyed by request seq. OnSdkMessage takes the entry out when it
        /// writes the received JPEG bytes to that path.
        /// </summary>
        private readonly ConcurrentDictionary<int, string> _snapDesiredPath = new();
        /// <summary>
        /// Download mode per handle. Only Stream makes the data callback write bytes and makes
        /// GetDownloadProgress read _dlBytes instead of the file size.
        /// </summary>
        private readonly ConcurrentDictionary<long, DlMode> _dlMode = new();
        /// <summary>
        /// Output files that streaming downloads are still writing. An entry is removed and closed
        /// by StopDownload, by the data-end callback, or by Dispose.
        /// </summary>
        private readonly ConcurrentDictionary<long, FileStream> _openStreams = new();
        /// <summary>
        /// Bytes the data callback has written so far for each streaming download. It starts at
        /// zero when the stream opens.
        /// </summary>
        private readonly ConcurrentDictionary<long, long> _dlBytes = new();
        /// <summary>
        /// Expected total size of a download, summed from search results. It is absent when no
        /// overlapping segment reported a size, and GetDownloadProgress then uses its logarithmic
        /// estimate.
        /// </summary>
        private readonly ConcurrentDictionary<long, long> _dlExpected = new();
        /// <summary>
        /// Waiters keyed by request seq. NextAwaitedSeq adds them, OnSdkMessage completes them, and
        /// WaitFor removes them after a reply or a timeout.
        /// </summary>
        private readonly ConcurrentDictionary<int, TaskCompletionSource<object?>> _pending = new();
        /// <summary>
        /// Last known download percent. The progress callback writes it, and so does
        /// GetDownloadProgress, which returns the larger of this value and its own estimate.
        /// </summary>
        private readonly ConcurrentDictionary<long, int> _dlProgress = new();
        /// <summary>
        /// Sequence counter. Interlocked.Increment runs before the value is used, so the first
        /// number issued is 10001.
        /// </summary>
        private int _seq = 10000;

        /// <summary>
        /// Output path per download handle. It is read for file-size progress and status, and it
        /// remains after StopDownload.
        /// </summary>
        private readonly ConcurrentDictionary<long, string> _dlPath = new();
        /// <summary>
        /// Maps the seq of the request that started a download to its handle. This lets progress
        /// messages that carry no handle still find their download.
        /// </summary>
        private readonly ConcurrentDictionary<int, long> _dlSeqToHandle = new();
        /// <summary>
        /// Audio slots keyed by an int.
        /// </summary>
        private readonly Dictionary<int, AudioSlot> _audioSlots = new();
        /// <summary>
        /// Window handle per playback handle. The first SeekRemoteByRestart overload uses it to
        /// restart playback in the same window.
        /// </summary>
        private readonly ConcurrentDictionary<long, nint> _playbackHwnds = new();
        /// <summary>
        /// Unknown is only the starting value before a download attempt succeeds; a started
        /// download is stored as AutoSave or Stream.
        /// </summary>
        private enum DlMode { Unknown, AutoSave, Stream }

        // Get download status with file info
        public DownloadStatus GetDownloadStatus(long h)
        {
            // GetDownloadProgress also stores its result in _dlProgress, so reading a status
            // updates the remembered percent. When no path is recorded or the file is not on disk
            // yet, FileExists, BytesWritten and LastWriteUtc keep their defaults.
            var status = new DownloadStatus
            {
                Handle = h,
                Progress = GetDownloadProgress(h)
            };

            // Get desired output path
            if (_dlPath.TryGetValue(h, out var path))
            {
                status.OutputPath = path;
            }

            // Check if file exists (for AutoSave mode)
            if (!string.IsNullOrEmpty(status.OutputPath) && File.Exists(status.OutputPath))
            {
                // For AutoSave downloads this is however much the SDK has written to disk so far.
                // For streaming downloads it is what the FileStream has flushed.
                var f = new FileInfo(status.OutputPath);
                status.FileExists = true;
                status.BytesWritten = f.Length;
                status.LastWriteUtc = f.LastWriteTimeUtc;
            }

            return status;
        }

        /// <summary>
        /// Throws if either dependency is null, if SDK init returns a negative code, or if callback
        /// registration returns a negative handle. The log folder under the user's Videos folder is
        /// created first, because its path goes into the init JSON.
        /// </summary>
        public JfSdkService(HandleRegistry registry, ILoggingService logger)
        {
            _registry = registry ?? throw new ArgumentNullException(nameof(registry));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            
            // Init with logging
            var logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "XCloudLogs");
            Directory.CreateDirectory(logDir);
            // The init values are sent exactly as written. nInternalCmdPort carries the same
            // number that Login appends to device ids that have no port.
            var initJson = JsonSerializer.Serialize(new
            {
                nInitType = 8,
                szLogOutDir = logDir,
                szUtf8Dir = "",
                nInternalCmdPort = 34567,
                nExterCmdPort = 0
            });

            int rc = XCloudSdk.XCloudSDK_Init(initJson);
            if (rc < 0) throw new Exception($"XCloudSDK_Init failed: rc={rc}");

            // The callback is registered only after init succeeds. OnSdkMessage therefore cannot
            // receive messages before _pending and the other dictionaries exist, since field
            // initialisers run before this constructor body.
            _cb = OnSdkMessage;
            _hUser = XCloudSdk.XCloudSDK_RegisterCallback(_cb, IntPtr.Zero);
            if (_hUser < 0) throw new Exception($"RegisterCallback failed: rc={_hUser}");
        }

        public JfSdkService(ILoggingService logger) : this(new HandleRegistry(), logger) { }
        /// <summary>
        /// Closes any streaming-download files still open and then uninitialises the SDK. Each step
        /// swallows its own exception, so one failing stream does not stop the others or the
        /// shutdown.
        /// </summary>
        public void Dispose()
        {
            foreach (var fs in _openStreams.Values)
                try { fs.Dispose(); } catch { }
            try { XCloudSdk.XCloudSDK_UnInit(); } catch { }
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Runs Dispose only when it was never called explicitly, because Dispose calls
        /// GC.SuppressFinalize.
        /// </summary>
        ~JfSdkService() => Dispose();

        // ---------------- Auth ----------------
        public int Login(string devId, string username, string password)
        {
            // Null credentials become empty strings before they are stored for the device id. A
            // negative result from storing them is logged and thrown before any login attempt.
            username ??= "";
            password ??= "";

            int setRc = XCloudSdk.XCloudSDK_Device_SetLocalUserNameAndPwd(devId, username, password);
            if (setRc < 0)
            {
                _logger.LogError($"SetLocalUserNameAndPwd failed: {setRc}", new Exception($"RC={setRc}"));
                throw new Exception($"SetLocalUserNameAndPwd failed: {setRc}");
            }

            // Builds the address variants to try in order, and Distinct removes repeats. Example:
            // "cam:9000" gives "cam:9000", "cam", "cam:34567"; "cam" gives "cam", "cam:34567".
            var candidates = new List<string> { devId };
            if (devId.Contains(":"))
            {
                var ip0 = devId.Split(':')[0];
                candidates.Add(ip0);
                candidates.Add(ip0 + ":34567");
            }
            else
            {
                candidates.Add(devId + ":34567");
            }

            Exception? lastEx = null;
            // Each candidate gets a fresh awaited seq. A negative request code drops the waiter
            // and moves to the next candidate, as do a refusal and a timeout, each logged with the
            // target that failed.
            foreach (var target in candidates.Distinct())
            {
                int seq = NextAwaitedSeq();
                int rc = XCloudSdk.XCloudSDK_Device_DevLogin(_hUser, target, seq);
                if (rc < 0) { _pending.TryRemove(seq, out _); lastEx = new Exception($"DevLogin({target}) req failed: rc={rc}"); _logger.LogError($"DevLogin({target}) request failed", lastEx); continue; }
                // The request only starts the login; the 12001 ack tells whether the device took it.
                try
                {
                    // The login ack completes the waiter with nParam1 as an int, and only a
                    // negative int counts as a refusal. Any other reply, including one from the
                    // generic callback branch, is taken as success. A 10-second timeout throws
                    // TimeoutException, which the catch records.
                    if (WaitFor(seq, TimeSpan.FromSeconds(10)) is int ack && ack < 0) throw new Exception($"DevLogin({target}) refused: rc={ack}");
                    // The registry is keyed by the candidate that succeeded, which can differ from
                    // devId, for example "cam:34567". EnsureLogged later looks up the exact string
                    // that callers pass.
                    _registry.SetUser(target, _hUser); return _hUser;
                }
                catch (Exception ex) { var t = new Exception($"DevLogin({target}) failed: {ex.Message}", ex); _logger.LogError($"DevLogin({target}) failed", t); lastEx = t; }
            }
            // Rethrows the error of the last candidate tried. Earlier failures appear only in the
            // log.
            throw lastEx ?? new Exception("DevLogin failed");
        }

        /// <summary>
        /// The registry entry is removed even when the native logout fails, and only then is a
        /// negative code thrown. Either way the device counts as logged out here.
        /// </summary>
        public void Logout(string devId)
        {
            int rc = XCloudSdk.XCloudSDK_Device_DevLogout(devId);
            _registry.RemoveUser(devId);
            if (rc < 0) throw new Exception($"DevLogout failed: rc={rc}");
        }

        // ---------------- Search ----------------

        public IEnumerable<RecordingSegment> SearchRecordings(string devId, SearchRecordingsRequest req)
        {
            // Pages through the window. EndTime stays fixed, and after a page of 64 or more
            // segments the next page begins one minute after that page's latest EndTime. Example:
            // a full page whose latest end is 12:59:00 makes the next begin 13:00:00. Paging stops
            // on an empty or short page, a page with no end times, a blank begin, or after 500
            // pages.
            if (req is null) throw new ArgumentNullException(nameof(req));

            var all = new List<RecordingSegment>();
            var begin = req.BeginTime;
            var end = req.EndTime;

            for (int guard = 0; !string.IsNullOrWhiteSpace(begin) && guard < 500; guard++)
            {
                // Respect caller-provided window exactly (no 24h clamping)
                var window = new SearchRecordingsRequest
                {
                    BeginTime = begin,
                    EndTime = end,
                    Channel = req.Channel,
                    ReqType = req.ReqType
                };

                // SearchRecordingsSingleWindow swallows its own errors and returns an empty list,
                // so a failing page ends paging instead of throwing.
                var page = SearchRecordingsSingleWindow(devId, window)?.ToList() ?? new();
                if (page.Count == 0) break;

                // append and decide whether to advance
                all.AddRange(page);

                // if the page wasn't full, we likely reached the tail of the window
                if (page.Count < 64) break;

                // Duplicates are removed only inside each page; a segment returned on two pages is
                // kept twice in the result.
                var last = page
                    .Select(s => s.EndTime)
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .OrderByDescending(s => s) // lexical OK for "yyyy-MM-dd HH:mm:ss"
                    .FirstOrDefault();

                if (string.IsNullOrWhiteSpace(last)) break; // no way to continue

                // Shift parses with the current culture. This call is outside any try, so an end
                // time it cannot parse throws FormatException out of SearchRecordings.
                begin = Shift(last!, +1); // advance 1 minute to avoid overlap
            }

            return all;
        }

        /// <summary>
        /// Tries more and more broad queries and returns the first that still has segments after
        /// normalising, filtering and deduplicating. Each query can block up to 12 seconds in
        /// QueryOnce. Any exception, including a WaitFor timeout or a time Shift cannot parse,
        /// skips all remaining attempts, and the method logs it and returns an empty list.
        /// </summary>
        private IEnumerable<RecordingSegment> SearchRecordingsSingleWindow(string devId, SearchRecordingsRequest req)
        {
            // Copies the reply into a fresh list, because the normaliser edits channels in place
            // and needs a List.
            List<RecordingSegment> NormalizeAndDedupeWrapper(IEnumerable<RecordingSegment>? list, int targetChannel)
            {
                var mutable = list?.ToList() ?? new List<RecordingSegment>();
                return NormalizeFilterAndDedupe(mutable, targetChannel);
            }

            try
            {
                EnsureLogged(devId);

                // Only the first requested channel is used here; a null or empty Channel list
                // means channel 0.
                int ch0 = (req.Channel != null && req.Channel.Count > 0) ? req.Channel[0] : 0;

                // === Attempt 1: first requested channel ===
                var list = QueryOnce(devId, new {
                    OPFileQuery = new {
                        BeginTime = req.BeginTime,
                        EndTime = req.EndTime,
                        Channel = ch0,
                        DiskNo = "0x0000FFFF",
                        Type = req.ReqType,
                        StreamType = "0x00000000",
                        Event = "h264",
                    },
                    Value = "0x1"
                });
                // The normaliser keeps ch0 and its neighbouring channels, so a reply numbered from
                // 1 still passes the filter.
                list = NormalizeAndDedupeWrapper(list, targetChannel: ch0);
                if (list.Count > 0) return list;

                // === Attempt 2 (fallback): 0/1-based channel bases, both stream types, plus ±330 min padding ===
                var ch = req.Channel ?? new List<int> { ch0 };
                // Each requested channel is tried both as given and plus one, limited to 0–64.
                // Example: Channel [0, 5] gives bases 0, 1, 5, 6.
                int[] bases = ch
                    .SelectMany(c => new[] { c, c + 1 })
                    .Where(c => c >= 0 && c <= 64)
                    .Distinct()
                    .ToArray();

                string[] typeFlavors = new[] { "0x00000000", "0x00000001" };
                // For every base channel and stream type, the window is tried unshifted, then 330
                // minutes earlier, then 330 minutes later. With Channel [0] that is 2 × 2 × 3 = 12
                // queries, so up to 144 seconds of waiting when nothing answers.
                int[] padMinutes = new[] { 0, -330, 330 };

                foreach (var baseCh in bases)
                {
                    foreach (var tf in typeFlavors)
                    {
                        foreach (var pad in padMinutes)
                        {
                            var env = new
                            {
                                OPFileQuery = new
                                {
                                    BeginTime = Shift(req.BeginTime, pad),
                                    EndTime   = Shift(req.EndTime,  pad),
                                    Channel   = baseCh,
                                    DiskNo    = "0x0000FFFF",
                                    Type      = req.ReqType, // "*" typically
                                    StreamType= tf,
                                    Event     = "h264",
                                },
                                Value = "0x1"
                            };

                            list = QueryOnce(devId, env);
                            list = NormalizeAndDedupeWrapper(list, targetChannel: baseCh);
                            if (list.Count > 0) return list;
                        }
                    }
                }

                // === Attempt 3 (fallback): low/high channel style ===
                foreach (var baseCh in bases)
                {
                    foreach (var tf in typeFlavors)
                    {
                        foreach (var pad in padMinutes)
                        {
                            // Same loops with a different field layout. Bases of 32 and above go
                            // into Channel as baseCh - 31 and take the stream type there; lower
                            // bases go into LowChannel, with 0 sent as 1. Example: base 0 gives
                            // LowChannel 1 and Channel 0; base 40 gives Channel 9 and LowChannel
                            // 0.
                            var env = new
                            {
                                OPFileQuery = new
                                {
                                    BeginTime = Shift(req.BeginTime, pad),
                                    EndTime   = Shift(req.EndTime,  pad),
                                    Type      = req.ReqType,                // '*' typically
                                    Channel   = baseCh >= 32 ? baseCh - 31 : 0,
                                    StreamType= baseCh >= 32 ? tf : "0x00000000",
                                    LowChannel= baseCh < 32 ? (baseCh == 0 ? 1 : baseCh) : 0,
                                    LowStreamType = baseCh < 32 ? tf : "0x00000000",
                                    HighChannel  = 0,
                                    Event       = "h264"
                                },
                                Value = "0x1"
                            };

                            list = QueryOnce(devId, env);
                            list = NormalizeAndDedupeWrapper(list, targetChannel: baseCh);
                            if (list.Count > 0) return list;
                        }
                    }
                }

                // Reached only when every attempt came back empty after filtering.
                return Array.Empty<RecordingSegment>();
            }
            catch (Exception ex)
            {
                // Logs and hides the error, so callers cannot tell a failed search from one that
                // found nothing.
                _logger.LogError($"Error on SearchRecordingSingleWindow jfsdkService()", ex);
                return Array.Empty<RecordingSegment>();
            }
        }

        // Send one FindRecordFile and wait for the JSON, parse it.
        private List<RecordingSegment> QueryOnce(string devId, object envelope)
        {
            // The waiter is registered before the request is sent. A negative send result drops
            // the waiter and returns an empty list, a null reply becomes "{}", and a timeout
            // throws TimeoutException to the caller.
            var json = JsonSerializer.Serialize(envelope);
            int seq = NextAwaitedSeq();
            if (XCloudSdk.XCloudSDK_Device_FindRecordFile(_hUser, devId, json, seq) < 0)
            {
                _pending.TryRemove(seq, out _);
                return new List<RecordingSegment>();
            }
            // The find-file branch of OnSdkMessage always completes the waiter with a string, so
            // this cast succeeds for replies handled there.
            var payload = (string?)WaitFor(seq, TimeSpan.FromSeconds(12)) ?? "{}";
            return ParseRecordingList(payload) ?? new List<RecordingSegment>();
        }

        // Normalize, filter to the requested channel, infer when needed,
        // and dedupe by (FileName,BeginTime,EndTime).
        private static List<RecordingSegment> NormalizeFilterAndDedupe(List<RecordingSegment> list, int reqChannel)
        {
            // An empty list is returned as is. Otherwise the segments themselves are changed in
            // place (channels inferred and rebased) before a new filtered list is built.
            if (list == null || list.Count == 0) return list ?? new List<RecordingSegment>();

            // Infer per-item channel where the DTO gave 0 or out-of-range
            foreach (var s in list)
            {
                // Only channels outside 1–64 are inferred from the path, and a path without a
                // usable number leaves the value unchanged.
                if (s.Channel <= 0 || s.Channel > 64)
                {
                    if (!string.IsNullOrEmpty(s.FileName))
                    {
                        var inferred = InferChannelFromPath(s.FileName);
                        if (inferred.HasValue) s.Channel = inferred.Value;
                    }
                }
            }

            // If no channel is 0 and all are 1..64, assume 1-based and rebase by -1
            bool anyZero = list.Any(s => s.Channel == 0);
            // Rebases to 0-based only when no channel is 0 and every channel is within 1–64.
            // Example: {1, 2, 2} becomes {0, 1, 1}, while {0, 3} or {2, 70} stay as they are.
            // Channels inferred from paths take part in the same check.
            bool all0to63 = list.All(s => s.Channel >= 1 && s.Channel <= 64);
            if (!anyZero && all0to63)
            {
                foreach (var s in list)
                    s.Channel -= 1;
            }

            // Keep target channel and immediate neighbors to tolerate base mismatch
            IEnumerable<RecordingSegment> filtered =
                reqChannel < 0
                    ? list
                    : list.Where(seg =>
                    {
                        // Keeps the target channel and both neighbours. Example: reqChannel 1
                        // keeps {0, 1, 2} and reqChannel 0 keeps {0, 1}. The set is rebuilt for
                        // each segment but always holds the same values.
                        var wanted = new HashSet<int> { reqChannel };
                        if (reqChannel - 1 >= 0) wanted.Add(reqChannel - 1);
                        wanted.Add(reqChannel + 1);
                        return wanted.Contains(seg.Channel);
                    }).ToList();

            // Dedupe by file name + times
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Count() enumerates the filtered sequence once more; for reqChannel below 0 it is the
            // input list itself.
            var dedup = new List<RecordingSegment>(filtered.Count());
            foreach (var s in filtered)
            {
                // ignore case on Windows to avoid dupes from backslash/case variations
                var key = $"{s.FileName}|{s.BeginTime}|{s.EndTime}";
                // The key joins the file name and both times. Because the set ignores case,
                // entries that differ only in letter case collapse, and the first occurrence is
                // kept.
                if (seen.Add(key)) dedup.Add(s);
            }

            return dedup;
        }

        /// <summary>
        /// Takes the first path segment of exactly three digits. Example: "/idea3/001/dav/..."
        /// gives 1; backslashes are turned into slashes first, so Windows-style paths match too.
        /// </summary>
        private static int? InferChannelFromPath(string? fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName)) return null;
            // device paths like /idea3/001/dav/2025-10-07/14/55/.dav
            var m = Regex.Match(fileName.Replace('\\', '/'), @"/(\d{3})/", RegexOptions.CultureInvariant);
            // A segment such as "000", or a value above 64, yields null, and the caller then keeps
            // the channel it already had.
            if (m.Success && int.TryParse(m.Groups[1].Value, out var v))
            {
                var ch = v;
                if (ch >= 1 && ch <= 64) return ch; // normalize to device 1-based
            }
            return null;
        }

        /// <summary>
        /// Accepts items in a top-level array, under OPFileQuery, or under one of several list keys
        /// of that object, and maps each item to a RecordingSegment. A JSON error at any point
        /// returns the segments collected before it, and the result is never null.
        /// </summary>
        private List<RecordingSegment>? ParseRecordingList(string payload)
        {
            // FileLength is reported in units of 1024 bytes.
            void ParseLen(JsonElement v, RecordingSegment seg)
            {
                // Example: "0x1F4" is 500 units, giving 512000 bytes, FileLengthMB 0.49 and "500
                // KB"; the number 2048 gives 2 MiB. Other JSON kinds, or text that will not parse,
                // leave the sizes unset, but a string is kept in FileLengthHex first.
                long raw = 0;
                if (v.ValueKind == JsonValueKind.Number)
                {
                    if (!v.TryGetInt64(out raw)) return;
                }
                else if (v.ValueKind == JsonValueKind.String)
                {
                    var s = v.GetString();
                    if (string.IsNullOrWhiteSpace(s)) return;
                    seg.FileLengthHex = s; // preserve raw (e.g., "0x1F4")
                    if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                    {
                        if (!long.TryParse(s.Substring(2), NumberStyles.HexNumber, null, out raw)) return;
                    }
                    else
                    {
                        if (!long.TryParse(s, out raw)) return;
                    }
                }
                else return;

                // Raw is “blocks of 1024 bytes”
                seg.FileLengthBytes = raw * 1024L;
                seg.FileLengthMB    = Math.Round(seg.FileLengthBytes.Value / (1024.0 * 1024.0), 2);
                seg.FileLengthHuman = FormatBytes(seg.FileLengthBytes.Value);
            }

            // Uses 1024-based units with up to two decimals. Example: 1536 gives "1.5 KB" and 1023
            // gives "1023 B".
            string FormatBytes(long bytes)
            {
                if (bytes >= 1024L * 1024 * 1024 * 1024)   // TB
                    return $"{bytes / (1024.0 * 1024 * 1024 * 1024):0.##} TB";
                if (bytes >= 1024L * 1024 * 1024)          // GB
                    return $"{bytes / (1024.0 * 1024 * 1024):0.##} GB";
                if (bytes >= 1024L * 1024)                 // MB
                    return $"{bytes / (1024.0 * 1024):0.##} MB";
                if (bytes >= 1024)                         // KB
                    return $"{bytes / 1024.0:0.##} KB";
                return $"{bytes} B";
            }

                var list = new List<RecordingSegment>();

                try
                {
                    using var doc = JsonDocument.Parse(payload);
                    var root = doc.RootElement;

                    // Common container keys
                    var elements = root;
                    // When OPFileQuery is present, only its content is searched for items;
                    // root-level lists beside it are ignored.
                    if (root.TryGetProperty("OPFileQuery", out var q)) elements = q;

                    IEnumerable<JsonElement> items = Enumerable.Empty<JsonElement>();

                    if (elements.ValueKind == JsonValueKind.Array)
                    {
                        items = elements.EnumerateArray();
                    }
                    else if (elements.ValueKind == JsonValueKind.Object)
                    {
                        // Every key is checked without stopping, so a later array replaces an
                        // earlier one. With both File and List arrays present, the List items are
                        // used.
                        foreach (var key in new[] { "File", "Files", "List", "Items" })
                        {
                            if (elements.TryGetProperty(key, out var arr) && arr.ValueKind == JsonValueKind.Array)
                            {
                                items = arr.EnumerateArray();
                            }
                        }
                    }

                    foreach (var it in items)
                    {
                        // Channel is the first numeric field of Channel, LowChannel or
                        // HighChannel, else 0. BeginTime, EndTime and FileName must be strings or
                        // null; any other kind throws, which ends parsing with the segments
                        // collected so far.
                        var seg = new RecordingSegment
                        {
                            // Channel
                            Channel = it.TryGetProperty("Channel", out var ch) && ch.ValueKind == JsonValueKind.Number ? ch.GetInt32()
                                      : it.TryGetProperty("LowChannel", out var low) && low.ValueKind == JsonValueKind.Number ? low.GetInt32()
                                      : it.TryGetProperty("HighChannel", out var high) && high.ValueKind == JsonValueKind.Number ? high.GetInt32()
                                      : 0,

                            // StreamType (numeric StreamType, else HighStreamType as number or string)
                            StreamType = it.TryGetProperty("StreamType", out var st) && st.ValueKind == JsonValueKind.Number
                                        ? st.GetInt32().ToString()
                                        : it.TryGetProperty("HighStreamType", out var hst)
                                          && (hst.ValueKind == JsonValueKind.Number || hst.ValueKind == JsonValueKind.String)
                                        ? (hst.ValueKind == JsonValueKind.Number ? hst.GetInt32().ToString()
                                           : (hst.GetString() ?? "0"))
                                        : "0",

                            BeginTime = it.TryGetProperty("BeginTime", out var bt) ? (bt.GetString() ?? "") : "",
                            EndTime   = it.TryGetProperty("EndTime", out var et) ? (et.GetString() ?? "") : "",
                            FileName  = it.TryGetProperty("FileName", out var fn) ? (fn.GetString() ?? "") : "",
                        };

                        // File length (hex "0x1F4" or numeric)
                        bool parsedLen = false;
                        // If FileLength is present, the alternative keys are skipped even when its
                        // value could not be parsed.
                        if (it.TryGetProperty("FileLength", out var lenEl))
                        {
                            ParseLen(lenEl, seg);
                            parsedLen = true;
                        }
                        if (!parsedLen)
                        {
                            foreach (var alt in new[] { "Length", "Size", "FileLen" })
                            {
                                if (it.TryGetProperty(alt, out var el)) { ParseLen(el, seg); break; }
                            }
                        }

                        // Recomputes the same MB and human-readable values that ParseLen already
                        // set from these bytes.
                        if (seg.FileLengthBytes.HasValue)
                        {
                            seg.FileLengthMB    = Math.Round(seg.FileLengthBytes.Value / (1024.0 * 1024.0), 2);
                            seg.FileLengthHuman = FormatBytes(seg.FileLengthBytes.Value);
                        }

                        // DISK / SERIAL (explicit first, then path inference)
                        if (it.TryGetProperty("DiskNo", out var dEl) && dEl.ValueKind == JsonValueKind.Number)
                            seg.DiskNo = dEl.GetInt32();
                        // Only numeric values are taken; DiskNo or SerialNo given as strings stay
                        // unset.
                        if (it.TryGetProperty("SerialNo", out var sEl) && sEl.ValueKind == JsonValueKind.Number)
                            seg.SerialNo = sEl.GetInt32();

                        // Without a usable DiskNo, the number after a leading "idea" folder is
                        // used. Example: "/idea3/001/..." gives DiskNo 3.
                        if ((seg.DiskNo is null || seg.DiskNo == 0) && !string.IsNullOrEmpty(seg.FileName))
                        {
                            var m = System.Text.RegularExpressions.Regex.Match(seg.FileName, @"^/?idea(\d+)/", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                            if (m.Success && int.TryParse(m.Groups[1].Value, out var d)) seg.DiskNo = d;
                        }

                        // Zero is turned into null, so consumers see no value rather than 0.
                        if (seg.DiskNo == 0) seg.DiskNo = null;
                        if (seg.SerialNo == 0) seg.SerialNo = null;

                        list.Add(seg);
                    }
                }
                catch
                {
                    // ignore parse errors and return partial/empty
                }

                return list;
            }

        private static string Shift(string t, int minutes)
        {
            // Parses with the current culture and always writes 24-hour "yyyy-MM-dd HH:mm:ss".
            // Example: 10:00:00 shifted by -330 becomes 04:30:00 on the same day. Unparseable
            // input throws FormatException.
            var dt = DateTime.Parse(t);
            return dt.AddMinutes(minutes).ToString("yyyy-MM-dd HH:mm:ss");
        }

        // File-based playback entry: plays the recorded file; with a file name the time window
        // below is not sent
        public PlaybackResponse StartPlaybackByFile(string devId, int channel, int streamType,
            string fileName, IntPtr hWnd)
        {
            // The window from five minutes ago to thirty minutes ahead is sent only when fileName
            // is blank. In that case StartPlayback falls back to time mode with this window. The
            // response carries these times in either case.
            var req = new PlaybackRequest
            {
                Channel    = channel,
                StreamType = streamType,
                FileName   = fileName,
                BeginTime  = DateTime.Now.AddMinutes(-5).ToString("yyyy-MM-dd HH:mm:ss"),
                EndTime    = DateTime.Now.AddMinutes(30).ToString("yyyy-MM-dd HH:mm:ss")
            };

            var resp = StartPlayback(devId, req, hWnd);  // Pass the file name through JSON
            // Copies the caller's file name into the response again, even though StartPlayback
            // already set it from the request.
            resp.FileName = fileName;
            return resp;
        }

        /// <summary>
        /// Requires a logged-in device and a non-zero window. A file name selects the by-file call;
        /// otherwise begin and end times go to the by-time call. A positive return code is the
        /// first handle candidate, replaced by a positive handle from the start ack when one
        /// arrives within 8 seconds. It throws only when neither source gives a positive value.
        /// </summary>
        public PlaybackResponse StartPlayback(string devId, PlaybackRequest req, IntPtr hWnd)
        {
            EnsureLogged(devId);
            if (hWnd == IntPtr.Zero) throw new ArgumentException("valid hWnd required", nameof(hWnd));

            bool byFile = !string.IsNullOrWhiteSpace(req.FileName);

            var m = new Dictionary<string, object?>
            {
                ["Channel"]     = req.Channel,
                ["StreamType"]  = req.StreamType,
                ["Type"]        = "h264",
                ["Audio"]       = 1,
                ["EnableAudio"] = 1,
                ["WithAudio"]   = true,
                ["Volume"]      = 100,    // Max volume
            };

            // Time fields are left out when a file name is given, and null times are sent as empty
            // strings.
            if (byFile) m["FileName"] = req.FileName!;
            else { m["BeginTime"] = req.BeginTime ?? ""; m["EndTime"] = req.EndTime ?? ""; }

            var body = JsonSerializer.Serialize(m);
            int seq  = NextAwaitedSeq();

            int rc = byFile
                ? XCloudSdk.XCloudSDK_Device_MediaRecordPlay(_hUser, devId, body, hWnd, seq)
                : XCloudSdk.XCloudSDK_Device_MediaRecordPlayByTime(_hUser, devId, body, hWnd, seq);

            if (rc < 0) { _pending.TryRemove(seq, out _); throw new Exception($"MediaRecordPlay failed: rc={rc}"); }

            // A return code of 0 is not a handle, and the value is then taken only from the ack.
            long ret = rc > 0 ? rc : 0;

            try
            {
                // The media-start branch of the callback completes the wait with a long. The
                // generic branch can give an int from nParam1, or a string, which is ignored. A
                // timeout or cancellation is swallowed by the empty catch.
                var async = WaitFor(seq, TimeSpan.FromSeconds(8));
                if (async is long l && l > 0) ret = l;
                else if (async is int i && i > 0) ret = i;
            }
            catch {}

            if (ret <= 0) throw new Exception("Playback handle not received.");

            // Recorded in both the registry and _playbackHwnds, so either SeekRemoteByRestart
            // overload can find the window later.
            _registry.MapPlayback(ret, devId, hWnd);
            _playbackHwnds[ret] = hWnd;
            // Explicitly unpauses the new handle. Errors here are ignored and do not fail the
            // start.
            try { XCloudSdk.XCloudSDK_Device_MediaPause((int)ret, false); } catch { }

            return new PlaybackResponse {
                DeviceId = devId,
                Channel = req.Channel,
                StreamType = req.StreamType,
                BeginTime = req.BeginTime,
                EndTime = req.EndTime,
                FileName = req.FileName,
                PlaybackHandle = ret
            };
        }
        /// <summary>
        /// Opens a local file for playback in hWnd; only a positive return counts as a handle. The
        /// handle is stored in _playbackHwnds but not in the registry, and the call blocks for 200
        /// ms before returning it.
        /// </summary>
        public long OpenFilePlay(string filePath, IntPtr hWnd)
        {
            int rc = XCloudSdk.XCloudSDK_Play_OpenFilePlay(_hUser, filePath, hWnd, 100, IntPtr.Zero);
            if (rc <= 0) throw new Exception($"OpenFilePlay failed: rc={rc}");
            
            // Store HWND so it can be recovered later
            _playbackHwnds[rc] = hWnd;
            
            Thread.Sleep(200);
            return rc;
        }

        /// <summary>
        /// Gets the duration of a locally-played file in milliseconds.
        /// Returns 0 if the file is not loaded or duration cannot be determined.
        /// </summary>
        public long GetLocalFileDurationMS(long playbackHandle)
        {
            // Both local seek methods treat a result of 0 as an unknown duration.
            try
            {
                var tm = XCloudSdk.XCloudSDK_Play_GetTotalTimeMS((int)playbackHandle);
                if (tm > 0)
                {
                    _logger.LogInfo($"[GetDuration] Handle={playbackHandle}, Duration={tm}ms ({tm/1000.0:F1}s)");
                    return tm;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"[GetDuration] Failed for handle {playbackHandle}", ex);
            }

            return 0;
        }

        public long GetLocalFilePositionMS(long playbackHandle)
        {
            try
            {
                var played = XCloudSdk.XCloudSDK_Play_GetPlayedTimeMS((int)playbackHandle);
                // A negative position from the SDK is reported as 0.
                return Math.Max(0, played);
            }
            catch (Exception ex)
            {
                _logger.LogError($"[GetPosition] Failed for handle {playbackHandle}", ex);
                return 0;
            }
        }

        /// <summary>
        /// Clamps the target into the window and seeks by milliseconds from the window start when
        /// the file's duration is known. Otherwise it converts the offset to a 0–1000 position. A
        /// failing call is logged and rethrown.
        /// </summary>
        public void SeekLocalFileByTime(long playbackHandle, DateTime windowBegin, DateTime windowEnd, DateTime targetTime)
        {
            if (playbackHandle <= 0) throw new ArgumentException("Invalid playback handle.", nameof(playbackHandle));

            // Clamp target time to window bounds
            if (targetTime < windowBegin) targetTime = windowBegin;
            if (targetTime > windowEnd) targetTime = windowEnd;

            try
            {
                // PRIMARY: Millisecond-based seek
                var totalMS = GetLocalFileDurationMS(playbackHandle);

                // Example: window 10:00:00–10:30:00 with target 10:07:30 gives targetMS 450000,
                // which is then capped at totalMS.
                if (totalMS > 0)
                {
                    // Calculate target position in MILLISECONDS
                    long targetMS = (long)Math.Round((targetTime - windowBegin).TotalMilliseconds);

                    // Clamp to valid range [0, totalMS]
                    targetMS = Math.Max(0, Math.Min(totalMS, targetMS));

                    _logger.LogInfo($"[SeekLocal] Using MS API: target={targetTime:HH:mm:ss}, targetMS={targetMS}, totalMS={totalMS}");

                    int rc = XCloudSdk.XCloudSDK_Play_SetPlayPositionMS((int)playbackHandle, targetMS);

                    // A negative result is thrown into the catch below and rethrown there. The
                    // 0–1000 path runs only when the duration is unknown, not after this failure.
                    if (rc < 0) throw new Exception($"SetPlayPositionMS failed: rc={rc}");

                    return;
                }

                // FALLBACK: duration unknown, use 0-1000 scale method

                var windowDuration = (windowEnd - windowBegin).TotalSeconds;
                // Example: the same 30-minute window and target 10:07:30 give 450 of 1800 seconds,
                // fraction 0.25 and position 250. A zero-length window seeks to 0.
                var desiredOffset = (targetTime - windowBegin).TotalSeconds;

                double fraction = windowDuration > 0 ? (desiredOffset / windowDuration) : 0.0;
                fraction = Math.Max(0.0, Math.Min(1.0, fraction));

            int posValue = (int)Math.Round(fraction * 1000.0);

            _logger.LogInfo($"[SeekLocal] Using 0-1000 scale: target={targetTime:HH:mm:ss}, fraction={fraction:F4}, pos={posValue}");

            int rc2 = XCloudSdk.XCloudSDK_Play_SetPlayPosition((int)playbackHandle, posValue);

                if (rc2 < 0) throw new Exception($"SetPlayPosition failed: rc={rc2}");
            }
            catch (Exception ex)
            {
                _logger.LogError($"[SeekLocalFile] Both methods failed", ex);
                throw;
            }
        }
        /// <summary>
        /// Seeks to a fraction of the file, clamped to 0–1, and only by milliseconds. An unknown
        /// duration or a negative return code is logged but does not throw; only an exception from
        /// the native seek call is rethrown.
        /// </summary>
        public void SeekLocalFilePosition(long playbackHandle, double fraction)
        {
            if (playbackHandle <= 0) throw new ArgumentException("Invalid playback handle.", nameof(playbackHandle));

            // Ensure fraction is between 0 and 1
            fraction = Math.Max(0.0, Math.Min(1.0, fraction));

            try
            {
                // PRIMARY: Use Millisecond-based seek
                var totalMS = GetLocalFileDurationMS(playbackHandle);

                if (totalMS > 0)
                {
                    // Example: totalMS 120000 and fraction 0.5 give targetMS 60000.
                    long targetMS = (long)Math.Round(totalMS * fraction);
                    int rc = XCloudSdk.XCloudSDK_Play_SetPlayPositionMS((int)playbackHandle, targetMS);

                    if (rc >= 0) 
                    {
                        _logger.LogInfo($"[SeekLocalPos] MS method success: fraction={fraction:F4}, targetMS={targetMS}");
                        return;  // Success, exit early
                    }
                    else
                    {
                        _logger.LogError($"[SeekLocalPos] SetPlayPositionMS failed: rc={rc}", 
                            new Exception($"rc={rc}"));
                    }
                }
                else
                {
                    // Passes a null exception to the logger; the caller gets no error in this
                    // case.
                    _logger.LogError($"[SeekLocalPos] totalMS == 0, cannot seek local file", null);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"[SeekLocalFilePosition] Failed", ex);
                throw;
            }
        }
        /// <summary>
        /// Finds only windows stored by StartPlayback or OpenFilePlay for handles not yet stopped;
        /// any other handle yields IntPtr.Zero.
        /// </summary>
        private IntPtr GetStoredHwnd(long playbackHandle)
        {
            return _playbackHwnds.TryGetValue(playbackHandle, out var hwnd) ? hwnd : IntPtr.Zero;
        }
        /// <summary>
        /// The native stop result is not checked. Both mappings are removed regardless, so the
        /// handle cannot be restarted through either SeekRemoteByRestart overload afterwards.
        /// </summary>
        public void StopPlayback(long playbackHandle)
        {
            XCloudSdk.XCloudSDK_Device_StopMediaPlay((int)playbackHandle);
            _registry.UnmapPlayback(playbackHandle);
             _playbackHwnds.TryRemove(playbackHandle, out _);
        }

        /// <summary>
        /// Seeks remote playback by stopping it and starting a new time-based session from
        /// targetTime to endTime in the same window. The window is looked up before stopping, so a
        /// missing window throws while the old playback is still running.
        /// </summary>
        public PlaybackResponse SeekRemoteByRestart(long playbackHandle, string deviceId, int channel, int streamType, DateTime targetTime, DateTime endTime)
        {
            if (playbackHandle <= 0)
                throw new ArgumentException("Invalid playback handle.", nameof(playbackHandle));

            var hWnd = GetStoredHwnd(playbackHandle);
            if (hWnd == IntPtr.Zero)
                throw new Exception("Cannot find window handle for playback restart");
        
            try
            {
                // Errors from stopping are ignored. The old window entry is removed, and
                // StartPlayback then stores the window again under the new handle.
                XCloudSdk.XCloudSDK_Device_StopMediaPlay((int)playbackHandle);
                _playbackHwnds.TryRemove(playbackHandle, out _);
            }
            catch { }

            // Now start new playback at target time
            var req = new PlaybackRequest
            {
                Channel = channel,
                StreamType = streamType,
                BeginTime = targetTime.ToString("yyyy-MM-dd HH:mm:ss"),
                EndTime = endTime.ToString("yyyy-MM-dd HH:mm:ss"),
                FileName = ""  // Empty for time-based playback
            };

            // Returns a new PlaybackHandle; the old one is stopped and unmapped here, so callers
            // must switch to the returned handle.
            return StartPlayback(deviceId, req, hWnd);
        }

        /// <summary>
        /// true pauses and false resumes, and any negative code throws.
        /// </summary>
        public void PausePlayback(long playbackHandle, bool pause)
        {
            if (playbackHandle <= 0) throw new ArgumentException("Invalid playback handle.", nameof(playbackHandle));

            var rc = XCloudSdk.XCloudSDK_Device_MediaPause((int)playbackHandle, pause);
            if (rc < 0) throw new Exception("MediaPause failed: rc=" + rc);
        }

        /// <summary>
        /// Seeks remote playback to an absolute time. The input must parse in the invariant culture
        /// and is rewritten as "yyyy-MM-dd HH:mm:ss", so a form such as single-digit hours reaches
        /// the SDK zero-padded.
        /// </summary>
        public void SeekPlayback(long playbackHandle, string targetTime)
        {
            if (playbackHandle <= 0) throw new ArgumentException("Invalid playback handle.", nameof(playbackHandle));
            if (string.IsNullOrWhiteSpace(targetTime))
                throw new ArgumentException("Target time is required.", nameof(targetTime));

            if (!DateTime.TryParse(targetTime, CultureInfo.InvariantCulture, DateTimeStyles.None, out var _))
                throw new Exception("Time must be in 'yyyy-MM-dd HH:mm:ss' format.");

            var normalized = DateTime.Parse(targetTime, CultureInfo.InvariantCulture)
                                    .ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

            // Tries the plain entry point first and the UTF-8 one only after a negative result. An
            // exception from the second is swallowed, which leaves the negative code to be thrown.
            var rc = XCloudSdk.XCloudSDK_Device_MediaSeekToTime((int)playbackHandle, normalized);
            if (rc < 0)
            {
                try
                {
                    rc = XCloudSdk.XCloudSDK_Device_MediaSeekToTime_Utf8((int)playbackHandle, normalized);
                }
                catch { }
                if (rc < 0)
                    throw new Exception("MediaSeekToTime failed: rc=" + rc);
            }
        }

        /// <summary>
        /// For each channel candidate in turn, tries a by-time download that the SDK saves itself,
        /// then a by-time stream that the callback writes into OutputPath, then a by-file download
        /// when FileName is set. The first positive return code becomes the handle. Afterwards the
        /// handle's state is recorded and the expected size is looked up for progress estimates.
        /// </summary>
        public async Task<DownloadResponse> StartDownloadAsync(string devId, DownloadRequest req, CancellationToken ct = default)
        {
            EnsureLogged(devId);
            // A path without a folder yields null, which throws here; a bare file name yields an
            // empty folder, which CreateDirectory rejects.
            Directory.CreateDirectory(Path.GetDirectoryName(req.OutputPath) ?? throw new Exception("OutputPath must include a folder"));

            // tolerate base mismatch: try given channel, channel+1, and 1
            var channelCandidates = new[] { req.Channel, req.Channel + 1, 1 }
                .Where(c => c >= 0 && c <= 64)
                .Distinct()
                .ToArray();

            // channelCandidates lists the given channel, the next one and channel 1, limited to
            // 0–64 with repeats removed. Example: 0 gives {0, 1}, 5 gives {5, 6, 1} and 64 gives
            // {64, 1}.
            long handle = 0;
            int rc = -1;
            int usedSeq = 0;
            DlMode picked = DlMode.Unknown;
            
            // Try downloads with proper seq tracking
            foreach (var ch in channelCandidates)
            {
                // Cancellation is checked before each channel. Passing the token to Task.Run only
                // keeps a native call from starting; it does not stop one that is already running.
                ct.ThrowIfCancellationRequested();

                // ─────────────────────────────────────────────────────────
                // Attempt #1: AutoSave by TIME (SDK writes file)
                // ─────────────────────────────────────────────────────────
                var body1 = JsonSerializer.Serialize(new {
                    FileName = req.OutputPath,
                    Channel = ch,
                    StreamType = req.StreamType,
                    BeginTime = req.BeginTime,
                    EndTime = req.EndTime,
                    Timeout = ""
                });
                // Plain NextSeq, so no waiter is registered. Replies for this seq reach only the
                // callback's progress branch, or the generic branch, which finds no _pending
                // entry.
                int seq1 = NextSeq();
                rc = await Task.Run(() => XCloudSdk.XCloudSDK_Device_MediaRecordDownloadByTime_Utf8(_hUser, devId, body1, seq1), ct);
                
                if (rc > 0)
                {
                    handle = rc;
                    usedSeq = seq1;
                    picked = DlMode.AutoSave;
                    break;
                }

                // ─────────────────────────────────────────────────────────
                // Attempt #2: STREAMING by TIME (we save from callback)
                // ─────────────────────────────────────────────────────────
                var body2 = JsonSerializer.Serialize(new {
                    Channel = ch,
                    StreamType = req.StreamType,
                    BeginTime = req.BeginTime,
                    EndTime = req.EndTime,
                    Timeout = ""
                });
                int seq2 = NextSeq();
                // Same request without FileName, which is the variant recorded as Stream and
                // filled by the data callback.
                rc = await Task.Run(() => XCloudSdk.XCloudSDK_Device_MediaRecordDownloadByTime_Utf8(_hUser, devId, body2, seq2), ct);
                
                if (rc > 0)
                {
                    handle = rc;
                    usedSeq = seq2;
                    picked = DlMode.Stream;

                    // open file to fill during stream
                    var fsStream = new FileStream(req.OutputPath, FileMode.Create, FileAccess.Write, FileShare.Read, 1 << 12, FileOptions.SequentialScan | FileOptions.Asynchronous);
                    _openStreams[handle] = fsStream;
                    _dlBytes[handle] = 0;               // reset size counter
                    // The data callback writes only when both _dlMode and _openStreams hold this
                    // handle. Data pushed before these lines run is not saved.
                    _dlMode[handle] = DlMode.Stream;    // the callback writes data from here on
                    break;
                }

                // ─────────────────────────────────────────────────────────
                // If FileName provided, try AutoSave by FILE as well
                // ─────────────────────────────────────────────────────────
                if (!string.IsNullOrWhiteSpace(req.FileName))
                {
                    // This variant sends the device-side FileName and the local FilePath instead
                    // of times.
                    var body3 = JsonSerializer.Serialize(new { Channel = ch, FileName = req.FileName, FilePath = req.OutputPath });
                    int seq3 = NextSeq();
                    rc = await Task.Run(() => XCloudSdk.XCloudSDK_Device_MediaRecordDownload_Utf8(_hUser, devId, body3, seq3), ct);
                    if (rc > 0)
                    {
                        handle = rc;
                        usedSeq = seq3;
                        picked = DlMode.AutoSave;
                        break;
                    }
                }
            }

            // Reached when every channel and every variant returned a non-positive code; rc is the
            // last code seen.
            if (handle <= 0) 
                throw new Exception($"Download start failed. last rc={rc}");

            // Map download handle before progress events arrive
            _registry.MapDownload(handle, devId);
            // Progress starts at 0 and the path is recorded, so status and progress work before
            // any callback arrives.
            _dlProgress[handle] = 0;
            _dlPath[handle] = req.OutputPath;
            _dlMode[handle] = picked == DlMode.Unknown ? DlMode.AutoSave : picked;

            // Track this seq→handle mapping for progress events
            if (usedSeq > 0) 
            {
                // Only a positive seq is mapped, and every successful branch sets one.
                _dlSeqToHandle[usedSeq] = handle;
            }

            // Resolve expected bytes upfront
            var expected = TryResolveExpectedBytes(devId, req, channelCandidates);
            // This search runs synchronously inside the async method and can wait 12 seconds per
            // query, so the returned task completes only after it. Only a positive total is
            // stored.
            if (expected.HasValue && expected.Value > 0) _dlExpected[handle] = expected.Value;

            return new DownloadResponse { 
                DeviceId = devId, 
                DownloadHandle = handle, 
                OutputPath = req.OutputPath 
            };
        }

        /// <summary>
        /// Stops the handle with the media-stop call and closes its stream, swallowing errors from
        /// both. It then drops progress, byte count, mode, expected size and the registry mapping.
        /// _dlPath and _dlSeqToHandle keep their entries, so GetDownloadStatus still reports the
        /// path and file size afterwards.
        /// </summary>
        public void StopDownload(long hDownload)
        {
            try { XCloudSdk.XCloudSDK_Device_StopMediaPlay((int)hDownload); } catch { }
            if (_openStreams.TryRemove(hDownload, out var fs))
            {
                try { fs.Flush(); fs.Dispose(); } catch { }
            }
            _dlProgress.TryRemove(hDownload, out _);
            _dlBytes.TryRemove(hDownload, out _);
            _dlMode.TryRemove(hDownload, out _);
            _dlExpected.TryRemove(hDownload, out _);
            _registry.UnmapDownload(hDownload);
        }

        /// <summary>
        /// Returns 100 only after something writes 100 to _dlProgress, such as the data-end
        /// callback or a progress message saying so. Otherwise it estimates from bytes written
        /// (streaming) or the file size (AutoSave), caps the estimate at 99 with a known size or 95
        /// without, and takes the larger of the estimate and the stored percent. The result is
        /// stored back.
        /// </summary>
        public int GetDownloadProgress(long hDownload)
        {
            var cbPct = 0;
            if (_dlProgress.TryGetValue(hDownload, out var cbReported))
                cbPct = cbReported;

            if (cbPct >= 100) return 100;

            long currentBytes = 0;
            if (_dlMode.TryGetValue(hDownload, out var m) && m == DlMode.Stream)
            {
                if (_dlBytes.TryGetValue(hDownload, out var b))
                    currentBytes = b;
                else if (_dlPath.TryGetValue(hDownload, out var path) && 
                        !string.IsNullOrEmpty(path) && File.Exists(path))
                    currentBytes = new FileInfo(path).Length;
            }
            else
            {
                if (_dlPath.TryGetValue(hDownload, out var path) && 
                    !string.IsNullOrEmpty(path) && File.Exists(path))
                    currentBytes = new FileInfo(path).Length;
            }

            int calcPct = 0;
            
            if (_dlExpected.TryGetValue(hDownload, out var exp) && exp > 0)
            {
                // Example: expected 200 MiB with 150 MiB written gives 75.
                calcPct = (int)Math.Round(currentBytes * 100.0 / exp);
                calcPct = Math.Max(0, Math.Min(99, calcPct));
                // Counts as 99 once within 1% of the size or 5 MiB, whichever is smaller. Example:
                // for 200 MiB that means from 198 MiB on.
                if (currentBytes >= exp - Math.Min(exp / 100, 5 << 20))
                    calcPct = 99;
            }
            else if (currentBytes > 0)
            {
                // Grows logarithmically with the size in MiB. Example: 9 MiB gives 35, 99 MiB
                // gives 60 and 999 MiB gives 85; the value is held between 10 and 95.
                int approx = 10 + (int)(Math.Log10(currentBytes / (1024.0 * 1024.0) + 1.0) * 25.0);
                calcPct = Math.Max(10, Math.Min(95, approx));
            }
            else 
            {
                calcPct = 0;
            }

            // Writing the result back means the next call's stored value is at least this one, so
            // repeated reads do not go backwards unless the callback stores a lower percent.
            calcPct = Math.Max(calcPct, cbPct);
            _dlProgress[hDownload] = calcPct;
            return calcPct;
        }

        // ---------------- Internals ----------------
        private void EnsureLogged(string devId)
        {
            // Checks only that the registry holds this exact id string, as stored by Login.
            if (!_registry.TryGetUser(devId, out _))
                throw new Exception("Device not logged in");
        }

        /// <summary>
        /// Thread-safe and unique per instance, because each call gets its own incremented value.
        /// </summary>
        private int NextSeq() => Interlocked.Increment(ref _seq);

        // A seq whose reply WaitFor takes. The waiter is in place before the request goes out, so
        // a reply that comes before the native call returns is kept.
        private int NextAwaitedSeq()
        {
            int seq = NextSeq();
            // RunContinuationsAsynchronously keeps continuations off the SDK's callback thread
            // when OnSdkMessage calls TrySetResult.
            _pending[seq] = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
            return seq;
        }

        /// <summary>
        /// Blocks the calling thread until the reply arrives or the timeout passes, and removes the
        /// waiter in both cases. A timeout throws TimeoutException. A waiter cancelled by the
        /// snapshot token makes Task.Wait throw AggregateException. With no registered waiter,
        /// GetOrAdd creates one that only a later reply can complete.
        /// </summary>
        private object? WaitFor(int seq, TimeSpan timeout)
        {
            var tcs = _pending.GetOrAdd(seq, _ => new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously));
            if (!tcs.Task.Wait(timeout))
            {
                _pending.TryRemove(seq, out _);
                throw new TimeoutException($"SDK response timeout (seq={seq})");
            }
            _pending.TryRemove(seq, out _);
            return tcs.Task.Result;
        }

        /// <summary>
        /// Sums reported sizes of segments that overlap the requested window, searching each
        /// channel candidate in turn and returning the first nonzero-match total. Unparseable
        /// window times, or no sized segment on any channel, give null.
        /// </summary>
        private long? TryResolveExpectedBytes(string devId, DownloadRequest req, IEnumerable<int> channelCandidates)
        {
            if (!DateTime.TryParse(req.BeginTime, out var w0)) return null;
            if (!DateTime.TryParse(req.EndTime,   out var w1)) return null;

            foreach (var ch in channelCandidates)
            {
                var segs = SearchRecordings(devId, new SearchRecordingsRequest
                {
                    deviceIds = new() { devId },
                    Channel   = new() { ch },
                    BeginTime = req.BeginTime,
                    EndTime   = req.EndTime
                });

                long total = 0; bool any = false;
                foreach (var s in segs)
                {
                    if (s.FileLengthBytes is > 0)
                    {
                        if (DateTime.TryParse(s.BeginTime, out var ss) && DateTime.TryParse(s.EndTime, out var se))
                        {
                            // Any overlap counts the whole file. Example: for window 10:00–10:30,
                            // a 100 MiB segment from 09:50 to 10:10 adds 100 MiB, while one from
                            // 10:30 to 10:40 adds nothing because its overlap is empty.
                            var ov0 = ss > w0 ? ss : w0;
                            var ov1 = se < w1 ? se : w1;
                            if (ov1 > ov0) { total += s.FileLengthBytes.Value; any = true; }
                        }
                        else if (!string.IsNullOrEmpty(req.FileName) && !string.IsNullOrEmpty(s.FileName))
                        {
                            // Used only when a segment's times do not parse. A segment counts if
                            // its device path contains the base name of the requested file,
                            // ignoring case.
                            var baseName = Path.GetFileName(req.FileName);
                            if (s.FileName.IndexOf(baseName, StringComparison.OrdinalIgnoreCase) >= 0)
                            { total += s.FileLengthBytes.Value; any = true; }
                        }
                    }
                }

                // Stops at the first channel with a match, so sizes are never added across
                // channels.
                if (any) return total;
            }

            return null;
        }

        /// <summary>
        /// Sends a snapshot request and waits for the callback, which copies the JPEG bytes, saves
        /// them to the path recorded for this seq and completes the waiter with a result. The
        /// method contains no await, so all of it, including the wait, runs synchronously on the
        /// caller's thread.
        /// </summary>
        public async Task<SnapshotResultDto> TakeSnapshotAsync(
            string devId, SnapshotRequestDto req, CancellationToken ct = default)
        {
            EnsureLogged(devId);

            // Without SaveFile, a time-stamped name with the channel is built under the local
            // application-data folder.
            var path = string.IsNullOrWhiteSpace(req.SaveFile)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                               "Jftech", "Snapshots", $"snap_{DateTime.Now:yyyyMMdd_HHmmss_fff}_ch{req.Channel}.jpg")
                : req.SaveFile;

            Directory.CreateDirectory(Path.GetDirectoryName(path));

            var fileName = "";

            // Tie returned bytes to a path even if SDK replies by seq
            int seq = NextAwaitedSeq();
            // Recorded before the request goes out, so a reply that arrives at once still finds
            // its target path.
            _snapDesiredPath[seq] = path;

            int rc = XCloudSdk.XCloudSDK_Device_DevSnap(_hUser, devId, req.Channel, fileName, seq);
            // A negative code removes the waiter and throws with the SDK's own error text.
            if (rc < 0) { _pending.TryRemove(seq, out _); throw new Exception($"DevSnap failed: rc={rc} ({XCloudSdk.StrError(rc)})"); }

            // Cancelling removes the waiter and marks it canceled, which ends the blocking wait
            // with an exception instead of a timeout.
            using (ct.Register(() => { if (_pending.TryRemove(seq, out var t)) t.TrySetCanceled(ct); }))
            {
                // The wait is never shorter than 5 seconds, whatever TimeoutSec says.
                var any = WaitFor(seq, TimeSpan.FromSeconds(Math.Max(5, req.TimeoutSec)));

                if (any is SnapshotResultDto dto) return dto;

                // Reached when the generic callback branch answered instead of the snapshot
                // branch; a string reply is kept as RawJson.
                return new SnapshotResultDto(false, null, null, any as string, -1, "Snapshot not found (no bytes from callback)");
            }
        }
        /// <summary>
        /// Passes the speed code unchanged and returns the raw SDK code without checking it.
        /// </summary>
        public int SetPlaybackSpeed(long playHandle, int speedCode)
        {
            return XCloudSdk.XCloudSDK_Play_SetPlaySpeed((int)playHandle, speedCode);
        }
   
        /// <summary>
        /// Single entry point for all SDK messages, dispatched by message id. Each branch either
        /// completes the waiter for nSeq or updates download state, and always returns 0. Unknown
        /// messages that match an awaited seq complete it through the generic branch at the end.
        /// Any exception is swallowed, so a failure here shows up only as a waiter timing out.
        /// </summary>
        private int OnSdkMessage(int hObject, int nMsgId, int nParam1, int nParam2, int nParam3,
            string? szString, IntPtr pObject, long lParam, int nSeq, IntPtr pUserData, IntPtr pMsg)
        {
            try
            {
                // Login ack
                if (nMsgId == XCloudSdk.ESXSDK_DEV_LOGIN) // XCLOUD_MSG_BASE_DevLogin_ack
                {
                    // nParam1 is the login's result; below 0 the device refused it.
                    if (_pending.TryGetValue(nSeq, out var tcs0)) tcs0.TrySetResult(nParam1);
                    return 0;
                }

                // FindRecordFile / file-list JSON (accept either code the SDK uses)
                if (nMsgId == XCloudSdk.ESXSDK_DEV_FIND_FILE_BYTIME || nMsgId == XCloudSdk.ESXSDK_DEV_FIND_FILE)
                {
                    // The JSON can come via pObject (ANSI) or szString or pMsg (UTF-8). Pick the best candidate.
                    string? json = null;
                    // Candidates are tried in order: pObject and pMsg as ANSI, then szString, then
                    // both pointers as UTF-8. Each is used only if the previous one does not start
                    // with { or [. If none qualifies, "{}" is used, which parses to an empty list.
                    if (pObject != IntPtr.Zero) json = PtrToAnsiString(pObject);
                    if (!LooksLikeJson(json) && pMsg != IntPtr.Zero) json = PtrToAnsiString(pMsg);
                    if (!LooksLikeJson(json) && !string.IsNullOrEmpty(szString)) json = szString;
                    if (!LooksLikeJson(json) && pObject != IntPtr.Zero) json = PtrToUtf8String(pObject);
                    if (!LooksLikeJson(json) && pMsg != IntPtr.Zero) json = PtrToUtf8String(pMsg);
                    if (!LooksLikeJson(json)) json = "{}"; // last resort

                    if (_pending.TryGetValue(nSeq, out var tcs))
                        tcs.TrySetResult(json);
                    return 0;
                }
                
                if (nMsgId == XCloudSdk.ESXSDK_MEDIA_START_RECORD_PLAY) // MediaRecordPlay ack
                {
                    // 12004
                    long playHandle = 0;
                    // Takes the first positive value among lParam, nParam1, nParam2, nParam3 and
                    // hObject. Example: lParam 0, nParam1 0 and nParam2 77 give 77. Without any
                    // positive value the waiter is left alone and StartPlayback's wait times out.
                    if (lParam > 0) playHandle = lParam;
                    else if (nParam1 > 0) playHandle = nParam1;
                    else if (nParam2 > 0) playHandle = nParam2;
                    else if (nParam3 > 0) playHandle = nParam3;
                    else if (hObject > 0) playHandle = hObject;

                    if (playHandle > 0 && _pending.TryGetValue(nSeq, out var tcs))
                        tcs.TrySetResult(playHandle);

                    return 0;
                }

                if (nMsgId == XCloudSdk.ESXSDK_MEDIA_DOWN_RECORD_FILE || nMsgId == XCloudSdk.ESXSDK_MEDIA_DOWN_IMAGES_FILE)
                {
                    // The handle comes from lParam, then nParam3, then nParam2, and otherwise from
                    // the seq of the request that started the download.
                    long h = lParam != 0 ? lParam : (nParam3 != 0 ? nParam3 : (nParam2 != 0 ? nParam2 : 0));

                    // If no handle in params, map seq to handle
                    if (h == 0 && nSeq != 0 && _dlSeqToHandle.TryGetValue(nSeq, out var mapped))
                        h = mapped;

                    // nParam1 between 0 and 100 is the percent. Otherwise the text is searched for
                    // a number, and any mention of "finish" means 100. Example: "plan:45%" gives
                    // 45.
                    int pct = -1;

                    // Try integer fields first
                    if (nParam1 >= 0 && nParam1 <= 100) pct = nParam1;
                    else
                    {
                        // Try pMsg first, then szString
                        string? s = null;
                        if (pMsg != IntPtr.Zero) s = PtrToAnsiString(pMsg) ?? PtrToUtf8String(pMsg);
                        if (string.IsNullOrEmpty(s)) s = szString;

                        if (!string.IsNullOrEmpty(s) && TryExtractPercent(s, out var p))
                            pct = p;
                        else if (!string.IsNullOrEmpty(s) && s.IndexOf("finish", StringComparison.OrdinalIgnoreCase) >= 0)
                            pct = 100;
                    }

                    // Overwrites the stored percent even when it is lower than before;
                    // GetDownloadProgress then returns the larger of this and its own estimate.
                    if (h != 0 && pct >= 0) _dlProgress[h] = pct;

                    return 0;
                }

                if (nMsgId == XCloudSdk.EXCMD_DOWNLOAD_DATA) // Device push: media data for a streaming download
                {
                    // hObject is the download handle here, matching the keys used when the stream
                    // was opened.
                    int srcHandle = hObject; // device handle for this stream
                    if (_dlMode.TryGetValue(srcHandle, out var mode) && mode == DlMode.Stream &&
                        pObject != IntPtr.Zero && nParam1 > 0 && _openStreams.TryGetValue(srcHandle, out var fs))
                    {
                        try
                        {
                            // nParam1 is the chunk length in bytes. It is copied from native
                            // memory into a managed buffer and written at the file's current end.
                            var len = nParam1; // byte count
                            var managed = new byte[len];
                            Marshal.Copy(pObject, managed, 0, len);
                            fs.Write(managed, 0, len);
                            // The byte count grows by the same amount, and GetDownloadProgress
                            // reads it for streaming downloads.
                            _dlBytes.AddOrUpdate(srcHandle, len, (_, old) => old + len);
                        }
                        catch { /* swallow io errors; progress will stall */ }
                    }
                    return 0;
                }

                // Device push: download finished
                if (nMsgId == XCloudSdk.ESXSDK_MEDIA_ON_PLAY_STATE && nParam1 == XCloudSdk.EState_Media_DataEnd)
                {
                    // Sets 100 for this handle and closes any stream still open for it. The byte
                    // count stays, and the handle's mode entry is kept until StopDownload.
                    int srcHandle = hObject;
                    _dlProgress[srcHandle] = 100;
                    if (_openStreams.TryRemove(srcHandle, out var fs))
                    {
                        try { fs.Flush(); fs.Dispose(); } catch { }
                    }
                    return 0;
                }

                // Device pushes screenshot result on 12106
                if (nMsgId == XCloudSdk.ESXSDK_DEV_SNAP)
                {
                    // Params: Param1 = error code (0 = success), Param2 = jpeg length
                    var mediaCode = nParam1;
                    // nParam2 is the JPEG length, and the text description comes from szString or,
                    // when that is blank, from pMsg.
                    var jpegLen = nParam2;
                    var desc = szString;
                    if (string.IsNullOrWhiteSpace(desc) && pMsg != IntPtr.Zero)
                        desc = PtrToAnsiString(pMsg) ?? PtrToUtf8String(pMsg);
                    string? savedPath = null;
                    byte[]? jpegBytes = null;

                    try
                    {
                        // Bytes are copied only for code 0 with a buffer and a positive length.
                        // They are written to the seq's path, replacing any existing file there.
                        if (mediaCode == 0 && pObject != IntPtr.Zero && jpegLen > 0)
                        {
                            jpegBytes = new byte[jpegLen];
                            Marshal.Copy(pObject, jpegBytes, 0, jpegLen);

                            // Save using desired path captured during request(by seq)
                            if (_snapDesiredPath.TryRemove(nSeq, out var final))
                            {
                                Directory.CreateDirectory(Path.GetDirectoryName(final));
                                File.WriteAllBytes(final, jpegBytes);
                                savedPath = final;
                            }
                        }
                        else
                        {
                            // Some devices send JSON in szString; keep a local passthrough path
                            if (!string.IsNullOrWhiteSpace(desc) && LooksLikeJson(desc))
                            {
                                try
                                {
                                    using var dd = JsonDocument.Parse(desc);
                                    var root = dd.RootElement;

                                    bool TryGetString(string[] keys, out string? value)
                                    {
                                        foreach (var k in keys)
                                        {
                                            if (root.TryGetProperty(k, out var el) && el.ValueKind == JsonValueKind.String)
                                            {
                                                value = el.GetString();
                                                return true;
                                            }
                                        }
                                        value = null;
                                        return false;
                                    }

                                    // optionally decode Base64 if the device sends one
                                    if (TryGetString(new[] { "image", "Image", "jpeg", "base64" }, out var b64) &&
                                        !string.IsNullOrEmpty(b64))
                                    {
                                        try { jpegBytes = Convert.FromBase64String(b64); } catch { }
                                    }

                                    // prefer device-provided save path if available
                                    if (TryGetString(new[] { "SaveFileName", "file", "FilePath", "Path" }, out var devPath))
                                        savedPath = devPath;
                                }
                                catch { }
                            }

                            // If we received bytes but no final path yet, save now
                            if (jpegBytes != null && savedPath == null && _snapDesiredPath.TryRemove(nSeq, out var final2))
                            {
                                // Bytes decoded from Base64 are saved to the requested path only
                                // when the JSON named no path of its own.
                                Directory.CreateDirectory(Path.GetDirectoryName(final2));
                                File.WriteAllBytes(final2, jpegBytes);
                                savedPath = final2;
                            }
                        }
                    }
                    catch { }

                    // Success needs code 0 and either bytes in hand or a reported path that exists
                    // locally.
                    var dto = new SnapshotResultDto(
                        Success: mediaCode == 0 && (jpegBytes != null || (savedPath != null && File.Exists(savedPath))),
                        FilePath: savedPath,
                        ImageBytes: jpegBytes,
                        RawJson: desc,
                        Code: mediaCode,
                        Error: mediaCode != 0 ? (XCloudSdk.StrError(mediaCode) ?? "Snapshot failed") : null
                    );

                    // wake up waiter by seq
                    if (_pending.TryGetValue(nSeq, out var tcs))
                        tcs.TrySetResult(dto);

                    return 0;
                }
                
                // Generic completion for any awaited request (other than JSON/answers already handled)
                if (_pending.TryGetValue(nSeq, out var t))
                {
                    // Completes any awaited seq not handled above, preferring szString, then a
                    // nonzero lParam, then nParam1. Callers cast or type-test the result
                    // accordingly.
                    if (!string.IsNullOrEmpty(szString)) t.TrySetResult(szString);
                    else if (lParam != 0) t.TrySetResult(lParam);
                    else t.TrySetResult(nParam1);
                }
            }
            catch { /* swallow */ }
            return 0;
        }
        /// <summary>
        /// Runs one query with the whole Channel list as a JSON array and no fallbacks or
        /// normalising. A reply that is not valid JSON comes back as {"raw": payload}, and a null
        /// parse result becomes an empty object.
        /// </summary>
        public JsonNode SearchRecordingsRawJson(string devId, SearchRecordingsRequest req)
        {
            EnsureLogged(devId);

            var inner = new
            {
                BeginTime = req.BeginTime,
                EndTime = req.EndTime,
                Channel = req.Channel,           // keep as list (demo-aligned)
                DiskNo = "0x0000FFFF",           // demo value
                Type = "*",
                StreamType = "0x00000000",
                Event = "h264"
            };

            var envelope = new { OPFileQuery = inner, Value = "0x1" };
            var json = JsonSerializer.Serialize(envelope);
            int seq = NextAwaitedSeq();

            int rc = XCloudSdk.XCloudSDK_Device_FindRecordFile(_hUser, devId, json, seq);
            if (rc < 0) { _pending.TryRemove(seq, out _); throw new Exception($"FindRecordFile failed: rc={rc}"); }

            // A timeout throws TimeoutException and a null reply becomes "{}".
            var payload = (string?)WaitFor(seq, TimeSpan.FromSeconds(12)) ?? "{}";

            try { return JsonNode.Parse(payload) ?? new JsonObject(); }
            catch { return new JsonObject { ["raw"] = payload }; }
        }

        /// <summary>
        /// Same single query as SearchRecordingsRawJson, but returns the reply text cut to its
        /// first 4000 characters.
        /// </summary>
        public string SearchRecordingsRaw(string devId, SearchRecordingsRequest req)
        {
            EnsureLogged(devId);

            var inner = new
            {
                BeginTime = req.BeginTime,
                EndTime = req.EndTime,
                Channel = req.Channel,           // keep as list (demo-aligned)
                DiskNo = "0x0000FFFF",           // demo value
                Type = "*",
                StreamType = "0x00000000",
                Event = "h264"
            };

            var envelope = new { OPFileQuery = inner, Value = "0x1" };
            var json = JsonSerializer.Serialize(envelope);
            int seq = NextAwaitedSeq();

            int rc = XCloudSdk.XCloudSDK_Device_FindRecordFile(_hUser, devId, json, seq);
            if (rc < 0) { _pending.TryRemove(seq, out _); throw new Exception($"FindRecordFile failed: rc={rc}"); }

            var cb = (string?)WaitFor(seq, TimeSpan.FromSeconds(12)) ?? "";
            // trim if super large
            return cb.Length > 4000 ? cb.Substring(0, 4000) : cb;
        }
        /// <summary>
        /// Compares the lower-cased extension, so ".JPG" also matches.
        /// </summary>
        private static bool IsImageExtension(string path)
        {
            var ext = Path.GetExtension(path)?.ToLowerInvariant();
            return ext is ".jpg" or ".jpeg" or ".png" or ".bmp";
        }
        /// <summary>
        /// Checks only that the first non-whitespace character is { or [; it does not validate the
        /// JSON.
        /// </summary>
        private static bool LooksLikeJson(string? s) =>
            !string.IsNullOrWhiteSpace(s) &&
            (s.TrimStart().StartsWith("{") || s.TrimStart().StartsWith("["));

        /// <summary>
        /// Reads a zero-terminated ANSI string; a zero pointer gives null.
        /// </summary>
        private static string? PtrToAnsiString(IntPtr ptr) =>
            ptr == IntPtr.Zero ? null : Marshal.PtrToStringAnsi(ptr);

        /// <summary>
        /// Returns the first token that parses. A token ending in % is taken at any value, while a
        /// bare integer must be within 0–100. Example: "step 3 of 10" gives 3 and "150%" gives 150.
        /// </summary>
        private static bool TryExtractPercent(string s, out int percent)
        {
            // Accept forms like "plan:45%", "progress 45", "45%", "95 %", "96", mixed punctuation
            percent = 0;

            // common delimiters
            foreach (var tok in s.Split(new[] { ' ', ',', ':', '"', '{', '}', '[', ']' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (tok.EndsWith("%") && int.TryParse(tok.TrimEnd('%'), out var v)) { percent = v; return true; }
                if (int.TryParse(tok, out var vv) && vv >= 0 && vv <= 100) { percent = vv; return true; }
            }
            return false;
        }

        /// <summary>
        /// Counts bytes up to the first zero byte and decodes them as UTF-8, so the pointer must
        /// reference a zero-terminated buffer.
        /// </summary>
        private static string? PtrToUtf8String(IntPtr ptr)
        {
            if (ptr == IntPtr.Zero) return null;
            int len = 0;
            while (Marshal.ReadByte(ptr, len) != 0) len++;
            var buffer = new byte[len];
            Marshal.Copy(ptr, buffer, 0, len);
            return System.Text.Encoding.UTF8.GetString(buffer);
        }
        
        /// <summary>
        /// Restarts time-based playback from targetTime up to the original request's EndTime,
        /// keeping its channel and stream type. Playback is stopped before the window is looked up
        /// in the registry, so a missing window throws after the old playback has already stopped.
        /// </summary>
        public PlaybackResponse SeekRemoteByRestart(long playbackHandle, string deviceId, 
            PlaybackRequest originalRequest, DateTime targetTime)
        {
            if (playbackHandle <= 0)
                throw new ArgumentException("Invalid playback handle.", nameof(playbackHandle));

            // 1. Stop current playback
            try { XCloudSdk.XCloudSDK_Device_StopMediaPlay((int)playbackHandle); } catch {}

            // 2. Get the HWND we stored
            var hWnd = _registry.GetHwndForPlayback(playbackHandle);
            if (hWnd == IntPtr.Zero)
                throw new Exception("Cannot find window handle for playback restart");

            // 3. Construct new request starting at target time
            var newReq = new PlaybackRequest
            {
                Channel = originalRequest.Channel,
                StreamType = originalRequest.StreamType,
                BeginTime = targetTime.ToString("yyyy-MM-dd HH:mm:ss"),
                EndTime = originalRequest.EndTime,
                FileName = ""  // Empty for time-based playback restart
            };

            // 4. Restart playback at new time position
            return StartPlayback(deviceId, newReq, hWnd);
        }

        /// <summary>
        /// Holds a root, a case-insensitive set of file names, and the UTC time at which the
        /// instance was created.
        /// </summary>
        private sealed class TempListing
        {
            public string Root = "";
            public HashSet<string> Files = new(StringComparer.OrdinalIgnoreCase);
            public DateTime SnapshotUtc = DateTime.UtcNow;
        }
    }
}
