using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RenraTo.Models;
using IO = System.IO;

namespace RenraTo.Services
{
    /// <summary>
    /// Runs one SDK session and, per stream handle, one ffplay process fed raw H.264 or HEVC
    /// through standard input. All per-handle dictionaries share that handle as key.
    /// </summary>
    public sealed class FfplayPreviewService : IDisposable
    {
        // XMedia es quien realmente descarga/streamea. ffplay solo consume stdin pipe.
        private readonly string _ffplayExe;
        /// <summary>
        /// Kept in a field so the delegate stays reachable while native code holds it; a collected
        /// callback delegate would crash on the next SDK message.
        /// </summary>
        private readonly XCloudSdk.XsdkMessageCallback _cb;
        private int _hUser; // callback session

        private enum RawCodec { Unknown = 0, H264 = 1, HEVC = 2 }

        // ====== Win32 para embebido ======
        private const int GWL_STYLE = -16;
        private const long WS_CHILD = 0x40000000L;
        private const long WS_VISIBLE = 0x10000000L;
        private const long WS_OVERLAPPEDWINDOW = 0x00CF0000L;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        private static extern bool MoveWindow(IntPtr hWnd, int X, int Y, int nWidth, int nHeight, bool bRepaint);

        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        // ====== Espera de handle asíncrono ======
        private int _seq = 200000;

        private readonly ConcurrentDictionary<long, Process> _proc = new();
        private readonly ConcurrentDictionary<long, IO.Stream> _stdin = new();
        private readonly ConcurrentDictionary<int, TaskCompletionSource<long>> _pendingHandleBySeq = new();

        private readonly ConcurrentDictionary<long, long> _bytesPushed = new();

        // pre-buffer para esperar a ver si el stream empieza con SPS/PPS o IDR en Annex-B
        private readonly ConcurrentDictionary<long, IO.MemoryStream> _prebuf = new();
        private readonly ConcurrentDictionary<long, RawCodec> _codec = new();
        private readonly ConcurrentDictionary<long, int> _fps = new();

        // estado de arranque de ffplay por handle (para status)
        private readonly ConcurrentDictionary<long, bool> _started = new();
        private readonly ConcurrentDictionary<long, DateTime> _startedUtc = new();
        // handles StopPreview has ended, so chunks still in flight start no new ffplay
        private readonly ConcurrentDictionary<long, bool> _stopped = new();

        // muestreo para kbps el estimado
        private readonly ConcurrentDictionary<long, (long bytes, DateTime utc)> _lastSample = new();

        public FfplayPreviewService(string ffplayExe = "ffplay")
        {
            _ffplayExe = ffplayExe;

            // Carpeta local de logs del SDK/XMedia (obligatoria en algunas builds)
            var logDir = IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "XCloudLogs");
            IO.Directory.CreateDirectory(logDir);

            // logLevel=6 (info), cfgPath= "", localPort=34567, reserve=0
            int rc = XCloudSdk.XCloudSDK_Init(JsonSerializer.Serialize(new { logLevel = 6, szLogFileDir = logDir, szCfgParam = "", localPort = 34567, nReserve = 0 }));
            if (rc < 0) throw new Exception($"XCloudSDK_Init failed: {rc}");

            _cb = OnSdkMessage;
            _hUser = XCloudSdk.XCloudSDK_RegisterCallback(_cb, IntPtr.Zero);
            if (_hUser < 0) throw new Exception($"RegisterCallback failed: rc={_hUser}");
        }

        /// <summary>
        /// The SDK is uninitialized in finally, so that step runs even if killing a process or
        /// disposing a stream throws.
        /// </summary>
        public void Dispose()
        {
            try
            {
                foreach (var kv in _proc)
                {
                    try { if (!kv.Value.HasExited) kv.Value.Kill(entireProcessTree: true); } catch { }
                    kv.Value.Dispose();
                }

                foreach (var kv in _stdin)
                    try { kv.Value.Dispose(); } catch { }

                foreach (var kv in _prebuf)
                    try { kv.Value.Dispose(); } catch { }
            }
            catch { }
            finally
            {
                try { XCloudSdk.XCloudSDK_UnInit(); } catch { }
            }
        }

        private int NextSeq() => Interlocked.Increment(ref _seq);

        /// <summary>
        /// Tries DevLogin with devId and one alternate form, returning at the first candidate
        /// acknowledged within 10 seconds; otherwise the last failure is thrown. Null user or
        /// password become empty strings.
        /// </summary>
        public void Login(string devId, string user, string pwd)
        {
            user ??= "";
            pwd ??= "";
            int rc1 = XCloudSdk.XCloudSDK_Device_SetLocalUserNameAndPwd(devId, user, pwd);
            if (rc1 < 0) throw new Exception($"SetLocalUserNameAndPwd: {rc1}");

            // En ONVIF muy a menudo el SDK espera el SN/devId sin ':'
            // (ej: 'ip:34567' -> 'ip').
            var candidates = new[]
            {
                devId,
                devId.Contains(':') ? devId.Split(':')[0] : devId + ":34567"
            };

            Exception? last = null;
            // Example: "cam:34567" also tries "cam", and "cam" also tries "cam:34567".
            foreach (var cand in candidates.Distinct())
            {
                int seq = NextSeq();
                // The waiter is in place before the request, so an ack that comes at once is kept.
                var ack = new TaskCompletionSource<long>(TaskCreationOptions.RunContinuationsAsynchronously);
                _pendingHandleBySeq[seq] = ack;
                int rc2 = XCloudSdk.XCloudSDK_Device_DevLogin(_hUser, cand, seq);
                if (rc2 < 0) { _pendingHandleBySeq.TryRemove(seq, out _); last = new Exception($"DevLogin({cand}) req failed: {rc2}"); continue; }

                // esperar ACK
                if (!WaitAck(seq, TimeSpan.FromSeconds(10))) { last = new TimeoutException($"DevLogin({cand}) timeout"); continue; }
                // the ack carries the login's result; below 0 the device refused it
                if (ack.Task.Result < 0) { last = new Exception($"DevLogin({cand}) refused: {ack.Task.Result}"); continue; }

                return;
            }

            throw last ?? new Exception("DevLogin failed");
        }

        /// <summary>
        /// Blocks up to timeout until a 12001 message carries this seq, using the waiter registered
        /// before the request; the entry is removed either way, so a late acknowledgement finds no
        /// waiter.
        /// </summary>
        private bool WaitAck(int seq, TimeSpan timeout)
        {
            var tcs = _pendingHandleBySeq[seq];
            bool ok = tcs.Task.Wait(timeout);
            _pendingHandleBySeq.TryRemove(seq, out _);
            return ok;
        }

        // ===========================
        // START/STOP (preview)
        // ===========================
        /// <summary>
        /// Inicia preview por tiempo usando el mismo pipeline que XMedia.
        /// preRoll: intentamos arrancar unos segundos antes y luego el UI posiciona a req.BeginTime.
        /// </summary>
        public long StartPreview(string devId, PlaybackRequest req, int fps = 25, int preRollSeconds = 3)
        {
            // aplica preroll sólo si el request es por tiempo; si vienes de fichero lo prepara MediaPlayerView
            var beginTime = req.BeginTime;
            // Example: BeginTime 10:00:05 with preRollSeconds 3 requests from 10:00:02, re-emitted
            // as yyyy-MM-dd HH:mm:ss. An empty or unparseable BeginTime, or preRollSeconds of 0 or
            // less, passes through unchanged.
            if (!string.IsNullOrWhiteSpace(req.BeginTime) && preRollSeconds > 0)
            {
                if (DateTime.TryParse(req.BeginTime, out var bt))
                    beginTime = bt.AddSeconds(-preRollSeconds).ToString("yyyy-MM-dd HH:mm:ss");
            }

            // Raw ES: en vez de MP4/HybridStream usamos MediaRecordDownloadByTime (Utf8) para recibir stream ES por callback.
            var reqUtf8 = JsonSerializer.Serialize(new { channel = req.Channel, streamType = req.StreamType, beginTime, endTime = req.EndTime, fileName = "" });
            // When the call returns no positive handle, this seq ties the 12005/12006 reply to the
            // request; eight seconds without one throws before any per-handle state exists. The
            // waiter is in place before the request, so a reply that comes at once is kept.
            int hint = NextSeq();
            var tcs = new TaskCompletionSource<long>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pendingHandleBySeq[hint] = tcs;
            int rawHandle = XCloudSdk.XCloudSDK_Device_MediaRecordDownloadByTime_Utf8(_hUser, devId, reqUtf8, hint);

            long handle;
            if (rawHandle > 0)
            {
                // El SDK a veces responde o retorna handle directamente. Si viene como retorno, úsalo.
                _pendingHandleBySeq.TryRemove(hint, out _);
                handle = rawHandle;
            }
            else
            {
                // Esperar 12005/12006 con handle en lParam
                if (!tcs.Task.Wait(TimeSpan.FromSeconds(8)))
                {
                    _pendingHandleBySeq.TryRemove(hint, out _);
                    throw new TimeoutException("preview start timeout (no handle)");
                }
                _pendingHandleBySeq.TryRemove(hint, out _);
                handle = tcs.Task.Result;
                if (handle <= 0) throw new Exception("preview start failed (invalid handle)");
            }

            // metadata del stream; chunks that came before this (and an ffplay they started) are kept
            _stopped.TryRemove(handle, out _);
            _fps[handle] = fps <= 0 ? 25 : fps;
            _codec.TryAdd(handle, RawCodec.Unknown);
            _prebuf.GetOrAdd(handle, _ => new IO.MemoryStream(capacity: 128 * 1024));
            _started.TryAdd(handle, false);
            _bytesPushed[handle] = 0;
            _lastSample[handle] = (0, DateTime.UtcNow);

            // NO xcloud_PlayByTime (según devolución técnica). El stream ES llega vía 1426 con callback.
            return handle;
        }

        /// <summary>
        /// Each step is a TryRemove or wrapped in catch, so a repeated call only repeats the SDK
        /// stop. With the entries gone, GetStatus reports no process, zero bytes and null codec,
        /// fps and kbps. The handle stays marked stopped until StartPreview returns it again.
        /// </summary>
        public void StopPreview(long handle)
        {
            _stopped[handle] = true;
            try { XCloudSdk.XCloudSDK_Device_StopMediaPlay((int)handle); } catch { }

            if (_stdin.TryRemove(handle, out var s))
            {
                try { s.Dispose(); } catch { }
            }

            if (_proc.TryRemove(handle, out var p))
            {
                try
                {
                    if (!p.HasExited)
                        p.Kill(entireProcessTree: true);
                }
                catch { }
                p.Dispose();
            }

            if (_prebuf.TryRemove(handle, out var pb))
                try { pb.Dispose(); } catch { }

            _codec.TryRemove(handle, out _);
            _fps.TryRemove(handle, out _);
            _started.TryRemove(handle, out _);
            _startedUtc.TryRemove(handle, out _);

            _bytesPushed.TryRemove(handle, out _);
            _lastSample.TryRemove(handle, out _);
        }

        /// <summary>
        /// Devuelve un “estado” MUY simple para overlay: bytes empujados, si ffplay sigue vivo y codec detectado.
        /// </summary>
        public PreviewStatus GetStatus(long handle)
        {
            var st = new PreviewStatus { Handle = handle };
            st.FfplayAlive = _proc.TryGetValue(handle, out var p) && !p.HasExited;
            st.BytesPushed = _bytesPushed.TryGetValue(handle, out var b) ? b : 0;

            st.Codec = _codec.TryGetValue(handle, out var c) && c != RawCodec.Unknown
                ? (c == RawCodec.HEVC ? "hevc" : "h264")
                : null;

            st.Fps = _fps.TryGetValue(handle, out var f) ? f : (int?)null;
            st.StartedUtc = _startedUtc.TryGetValue(handle, out var su) ? su : (DateTime?)null;

            // calcular kbps “instantáneo” por bloques desde el último status
            if (_lastSample.TryGetValue(handle, out var ls))
            {
                var now = DateTime.UtcNow;
                var dt = (now - ls.utc).TotalSeconds;
                // Computed only after at least 0.5 s since the last sample, otherwise Kbps stays
                // null; each computation moves the sample, so the rate spans the gap between
                // status calls. Example: 250,000 bytes in 2 s gives 250000 × 8 / 1000 / 2 = 1000
                // kbps.
                if (dt >= 0.5)
                {
                    var bytes = st.BytesPushed;
                    var db = bytes - ls.bytes;
                    var kbps = (db * 8.0 / 1000.0) / dt;
                    st.Kbps = Math.Max(0.0, Math.Round(kbps, 1));
                    _lastSample[handle] = (bytes, now);
                }
            }

            return st;
        }

        // ===========================
        // Callback del SDK
        // ===========================
        private int OnSdkMessage(int hObject, int nMsgId, int nParam1, int nParam2, int nParam3, string szString, IntPtr pObject, long lParam, int nSeq, IntPtr pUserData, IntPtr pMsg)
        {
            // Exceptions are swallowed and 0 is always returned, because an exception escaping
            // into the native caller would end the process.
            try
            {
                // ACK de login
                if (nMsgId == XCloudSdk.ESXSDK_DEV_LOGIN)
                {
                    // nParam1 is the login's result; Login refuses one below 0
                    if (_pendingHandleBySeq.TryGetValue(nSeq, out var ack))
                        ack.TrySetResult(nParam1);
                    return 0;
                }

                // handle de la descarga por tiempo
                if (nMsgId == XCloudSdk.ESXSDK_MEDIA_DOWN_RECORD_FILE || nMsgId == XCloudSdk.ESXSDK_MEDIA_DOWN_IMAGES_FILE)
                {
                    // The first non-zero of lParam, nParam3, nParam2 is the handle; a zero or
                    // negative value leaves the waiter to time out.
                    long h = lParam != 0 ? lParam : nParam3 != 0 ? nParam3 : nParam2 != 0 ? nParam2 : 0;
                    if (h > 0 && _pendingHandleBySeq.TryGetValue(nSeq, out var tcs))
                        tcs.TrySetResult(h);
                    return 0;
                }

                // datos ES (Annex-B)
                if (nMsgId == XCloudSdk.EXCMD_DOWNLOAD_DATA && pObject != IntPtr.Zero && nParam1 > 0)
                {
                    long handle = hObject != 0 ? hObject : lParam != 0 ? lParam : nParam3 != 0 ? nParam3 : nParam2 != 0 ? nParam2 : 0;
                    if (handle == 0 || _stopped.ContainsKey(handle)) return 0;

                    int len = nParam1;
                    var data = new byte[len];
                    Marshal.Copy(pObject, data, 0, len);

                    // Until ffplay runs, chunks accumulate so the player gets the stream from its
                    // first byte. A buffer is created here if data arrives for a handle
                    // StartPreview has not registered yet; a stopped handle returned above.
                    if (!_started.TryGetValue(handle, out var started) || !started)
                    {
                        if (!_prebuf.TryGetValue(handle, out var pb))
                        {
                            pb = new IO.MemoryStream(capacity: 128 * 1024);
                            _prebuf[handle] = pb;
                        }
                        pb.Write(data, 0, len);

                        if (!_codec.TryGetValue(handle, out var codec) || codec == RawCodec.Unknown)
                        {
                            // GetBuffer exposes the backing array, which can be longer than the
                            // data, so only Length bytes are examined. Detection reruns over the
                            // whole buffer on each chunk until a codec is found.
                            codec = GuessCodec(pb.GetBuffer().AsSpan(0, (int)pb.Length));
                            _codec[handle] = codec;
                            // Only H.264 yields a detected rate; HEVC keeps the StartPreview
                            // value. Rates outside 5–120 are ignored.
                            if (codec == RawCodec.H264 && TryDetectH264FpsFromPrebuffer(pb.GetBuffer(), (int)pb.Length, out var detectedFps) && detectedFps >= 5 && detectedFps <= 120)
                                _fps[handle] = detectedFps;
                        }

                        // arrancar ffplay cuando ya conocemos el codec o hay suficiente pre-buffer
                        if (_codec[handle] != RawCodec.Unknown || pb.Length >= 64 * 1024)
                        {
                            // Reached once a codec is known or 64 KiB are buffered; an undetected
                            // stream is still started as h264.
                            int frameRate = _fps.TryGetValue(handle, out var fr) ? fr : 25;
                            string format = _codec[handle] == RawCodec.HEVC ? "hevc" : "h264";
                            // A raw elementary stream carries no container timing, so -framerate
                            // sets playback speed and -f picks the raw demuxer; pipe:0 reads
                            // standard input.
                            var psi = new ProcessStartInfo
                            {
                                FileName = _ffplayExe,
                                Arguments = $"-hide_banner -loglevel error -fflags nobuffer -flags low_delay -framerate {frameRate} -f {format} -i pipe:0",
                                UseShellExecute = false,
                                RedirectStandardInput = true,
                                CreateNoWindow = false
                            };

                            Process? proc = null;
                            try
                            {
                                proc = Process.Start(psi);
                                if (proc == null)
                                {
                                    StopPreview(handle);
                                    return 0;
                                }

                                var pipe = proc.StandardInput.BaseStream;
                                _proc[handle] = proc;
                                _stdin[handle] = pipe;
                                _started[handle] = true;
                                _startedUtc[handle] = DateTime.UtcNow;

                                // volcar lo acumulado en el pre-buffer
                                var buffered = pb.GetBuffer();
                                int bufferedLen = (int)pb.Length;
                                if (bufferedLen > 0)
                                {
                                    pipe.Write(buffered, 0, bufferedLen);
                                    pipe.Flush();
                                }

                                _prebuf.TryRemove(handle, out _);
                                try { pb.Dispose(); } catch { }
                            }
                            catch
                            {
                                // Any failure while starting or flushing kills the new process and
                                // stops the whole preview.
                                try { proc?.Kill(entireProcessTree: true); } catch { }
                                StopPreview(handle);
                                return 0;
                            }
                        }
                    }
                    else if (_stdin.TryGetValue(handle, out var stdinStream))
                    {
                        try
                        {
                            stdinStream.Write(data, 0, len);
                            stdinStream.Flush();
                        }
                        catch
                        {
                            // A failed write, for example once ffplay has exited and closed its
                            // input, ends the preview.
                            StopPreview(handle);
                            return 0;
                        }
                    }

                    // Counts chunks still held in the pre-buffer too; chunks that ended the
                    // preview return before this.
                    _bytesPushed.AddOrUpdate(handle, len, (_, old) => old + len);
                    return 0;
                }

                // fin de la reproducción
                if (nMsgId == XCloudSdk.ESXSDK_MEDIA_ON_PLAY_STATE && nParam1 == XCloudSdk.EState_Media_DataEnd)
                {
                    StopPreview(hObject);
                    return 0;
                }
            }
            catch { }

            return 0;
        }

        // ===========================
        // Detección de codec / fps
        // ===========================
        private static RawCodec GuessCodec(ReadOnlySpan<byte> data)
        {
            // Scans for 00 00 01 or 00 00 00 01 start codes; i + 5 < length keeps the NAL header
            // byte in range.
            int i = 0;
            while (i + 5 < data.Length)
            {
                bool sc4 = data[i] == 0 && data[i + 1] == 0 && data[i + 2] == 0 && data[i + 3] == 1;
                bool sc3 = !sc4 && data[i] == 0 && data[i + 1] == 0 && data[i + 2] == 1;
                if (!sc3 && !sc4)
                {
                    i++;
                    continue;
                }

                int nalPos = sc4 ? i + 4 : i + 3;
                // Example: 0x67 is H.264 type 7 (SPS). 0x42 is HEVC type 33 but H.264 type 2, so
                // it passes the H.264 test; 0x40 and 0x44 likewise give 0 and 4.
                byte nal = data[nalPos];

                // H.264: SPS(7), PPS(8), IDR(5)
                int h264Type = nal & 0x1F;
                if (h264Type == 7 || h264Type == 8 || h264Type == 5) return RawCodec.H264;

                // HEVC: VPS(32), SPS(33), PPS(34)
                int hevcType = (nal >> 1) & 0x3F;
                if (hevcType == 32 || hevcType == 33 || hevcType == 34) return RawCodec.HEVC;

                i = nalPos + 1;
            }
            return RawCodec.Unknown;
        }

        /// <summary>
        /// Parses the first SPS far enough to reach VUI timing. Returns false when there is no SPS,
        /// scaling matrices are present, VUI or timing is absent, or the rate falls outside 5–120.
        /// </summary>
        private static bool TryDetectH264FpsFromPrebuffer(byte[] buf, int length, out int fps)
        {
            fps = 0;
            int spsStart = -1;
            int spsEnd = -1;

            // localizar el primer SPS y su final (siguiente start code)
            for (int i = 0; i + 5 < length; i++)
            {
                bool sc4 = buf[i] == 0 && buf[i + 1] == 0 && buf[i + 2] == 0 && buf[i + 3] == 1;
                bool sc3 = !sc4 && buf[i] == 0 && buf[i + 1] == 0 && buf[i + 2] == 1;
                if (!sc3 && !sc4) continue;

                int nalPos = sc4 ? i + 4 : i + 3;
                if ((buf[nalPos] & 0x1F) != 7) continue;

                spsStart = nalPos + 1;
                // The SPS ends at the next 3- or 4-byte start code, or at the buffer end if none
                // has arrived yet.
                for (int j = spsStart; j + 3 < length; j++)
                {
                    if ((j + 3 < length && buf[j] == 0 && buf[j + 1] == 0 && buf[j + 2] == 1) ||
                        (j + 4 < length && buf[j] == 0 && buf[j + 1] == 0 && buf[j + 2] == 0 && buf[j + 3] == 1))
                    {
                        spsEnd = j;
                        break;
                    }
                }
                if (spsEnd < 0) spsEnd = length;
                break;
            }

            if (spsStart < 0 || spsEnd <= spsStart) return false;

            var rbsp = DeescapeRbsp(buf.AsSpan(spsStart, spsEnd - spsStart));
            var br = new BitReader(rbsp);
            if (!br.RequireBits(24)) return false;

            uint profileIdc = br.ReadBits(8);
            br.ReadBits(8); // constraint flags
            br.ReadBits(8); // level_idc
            br.ReadUE();    // seq_parameter_set_id
            // These profiles carry chroma format, bit depths and the scaling-matrix flag; other
            // profiles go straight to log2_max_frame_num.
            if (profileIdc is 100 or 110 or 122 or 244 or 44 or 83 or 86 or 118 or 128 or 138 or 139 or 134 or 135)
            {
                if (br.ReadUE() == 3) br.ReadBit(); // chroma_format_idc / separate_colour_plane_flag
                br.ReadUE();  // bit_depth_luma_minus8
                br.ReadUE();  // bit_depth_chroma_minus8
                br.ReadBit(); // qpprime_y_zero_transform_bypass_flag
                if (br.ReadBit() == 1) return false; // matrices de escalado: no se analizan
            }
            br.ReadUE();    // log2_max_frame_num_minus4

            uint pocType = br.ReadUE();
            if (pocType == 0)
            {
                br.ReadUE(); // log2_max_pic_order_cnt_lsb_minus4
            }
            else if (pocType == 1)
            {
                br.ReadBit(); // delta_pic_order_always_zero_flag
                br.ReadSE();
                br.ReadSE();
                uint cycle = br.ReadUE();
                for (uint k = 0; k < cycle; k++)
                    br.ReadSE();
            }

            br.ReadUE();  // max_num_ref_frames
            br.ReadBit(); // gaps_in_frame_num_value_allowed_flag
            br.ReadUE();  // pic_width_in_mbs_minus1
            br.ReadUE();  // pic_height_in_map_units_minus1
            if (br.ReadBit() == 0) // frame_mbs_only_flag
                br.ReadBit();      // mb_adaptive_frame_field_flag
            br.ReadBit();          // direct_8x8_inference_flag
            if (br.ReadBit() == 1) // frame_cropping_flag
            {
                br.ReadUE();
                br.ReadUE();
                br.ReadUE();
                br.ReadUE();
            }

            if (br.ReadBit() == 0) return false; // vui_parameters_present_flag

            // aspect_ratio_info
            if (br.ReadBit() == 1 && br.ReadBits(8) == 255)
            {
                br.ReadBits(16);
                br.ReadBits(16);
            }
            // overscan_info
            if (br.ReadBit() == 1)
                br.ReadBit();
            // video_signal_type
            if (br.ReadBit() == 1)
            {
                br.ReadBits(3);
                br.ReadBit();
                if (br.ReadBit() == 1)
                {
                    br.ReadBits(8);
                    br.ReadBits(8);
                    br.ReadBits(8);
                }
            }
            // chroma_loc_info
            if (br.ReadBit() == 1)
            {
                br.ReadUE();
                br.ReadUE();
            }

            if (br.ReadBit() == 0) return false; // timing_info_present_flag
            if (!br.RequireBits(65)) return false;

            uint numUnitsInTick = br.ReadBits(32);
            uint timeScale = br.ReadBits(32);
            br.ReadBit(); // fixed_frame_rate_flag
            if (numUnitsInTick == 0 || timeScale == 0) return false;

            // One tick is one field, so frames per second is time_scale / (2 × num_units_in_tick).
            // Examples: 50 / (2 × 1) = 25; 60000 / (2 × 1001) ≈ 29.97, rounded to 30.
            int estimated = (int)Math.Round(timeScale / (2.0 * numUnitsInTick));
            if (estimated < 5 || estimated > 120) return false;

            fps = estimated;
            return true;
        }

        /// <summary>
        /// Drops each 0x03 that follows two zero bytes: 00 00 03 01 becomes 00 00 01. The zero
        /// count resets after a drop, so both 0x03 in 00 00 03 00 00 03 are removed. dst needs room
        /// for src.Length bytes.
        /// </summary>
        public static int DeescapeRbsp(ReadOnlySpan<byte> src, Span<byte> dst)
        {
            int written = 0;
            int zeros = 0;
            for (int i = 0; i < src.Length; i++)
            {
                byte v = src[i];
                if (zeros >= 2 && v == 3)
                {
                    // emulation prevention byte
                    zeros = 0;
                    continue;
                }
                dst[written++] = v;
                zeros = v == 0 ? zeros + 1 : 0;
            }
            return written;
        }

        public static byte[] DeescapeRbsp(ReadOnlySpan<byte> src)
        {
            var dst = new byte[src.Length];
            int n = DeescapeRbsp(src, dst);
            if (n != dst.Length) Array.Resize(ref dst, n);
            return dst;
        }

        /// <summary>
        /// Reads bits most-significant first; reading past the end throws IndexOutOfRangeException
        /// from the span indexer.
        /// </summary>
        private ref struct BitReader
        {
            private ReadOnlySpan<byte> _s;
            private int _bit;

            public BitReader(ReadOnlySpan<byte> s)
            {
                _s = s;
                _bit = 0;
            }

            public bool RequireBits(int n) => _bit + n <= _s.Length * 8;

            public int ReadBit()
            {
                int byteIndex = _bit >> 3;
                int shift = 7 - (_bit & 7);
                _bit++;
                return (_s[byteIndex] >> shift) & 1;
            }

            public uint ReadBits(int n)
            {
                uint v = 0;
                for (int i = 0; i < n; i++)
                    v = (v << 1) | (uint)ReadBit();
                return v;
            }

            /// <summary>
            /// Exp-Golomb: n leading zeros, a 1, then n bits give 2^n − 1 + bits. Example: 00111
            /// has n = 2 and bits 11, so 3 + 3 = 6; a lone 1 is 0.
            /// </summary>
            public uint ReadUE()
            {
                int leadingZeros = 0;
                while (ReadBit() == 0) leadingZeros++;
                if (leadingZeros == 0) return 0;
                return (uint)((1 << leadingZeros) - 1) + ReadBits(leadingZeros);
            }

            /// <summary>
            /// Maps ue(v) values 1, 2, 3, 4 to 1, −1, 2, −2.
            /// </summary>
            public int ReadSE()
            {
                uint k = ReadUE();
                int v = (int)((k + 1) >> 1);
                return (k & 1) != 0 ? v : -v;
            }
        }
    }
}
