/*
 * Fetches text over HTTP or HTTPS with a GET or a JSON POST, first through HttpClient and, when
 * that throws a transport, I/O, state or timeout error, again over a hand-written HTTP/1.1
 * exchange on a raw TCP or TLS socket. On the HttpClient path both public methods follow a 3xx
 * answer by calling themselves with the Location target, return null on a non-success status, and
 * decode the body with the response charset or UTF-8. The raw path writes the request head by
 * hand, reads until the server closes, splits head from body, undoes chunked framing and drops
 * gzip bodies. All members are static and share one optional logger.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;


namespace RenraTo.Services
{
    /// <summary>
    /// Apart from the shared logger there is no state, so creating an instance only matters for
    /// setting that logger.
    /// </summary>
    public sealed class LenientHttp
    {
        /// <summary>
        /// Shared by every call and every instance; while it is null all logging is skipped through
        /// the null-conditional calls.
        /// </summary>
        private static ILoggingService? _log;

        // Call once during app startup
        public static void Init(ILoggingService log) => _log = log;

        /// <summary>
        /// A non-null argument replaces the shared logger for all callers; a null argument keeps
        /// whatever Init or an earlier instance set.
        /// </summary>
        public LenientHttp(ILoggingService? logg = null)
        {
            _log = logg ?? _log;
        }
        // ---------------------------
        // POST (JSON) — returns string
        // ---------------------------
        public static async Task<string> PostJsonAsync(string url, string json, TimeSpan timeout, CancellationToken ct = default)
        {
            // 1) Try normal .NET (HTTP/1.1, HttpVersionPolicy.RequestVersionOrLower) so good servers get defaults
            try
            {
                // Automatic redirects are off so the 3xx branch below sees the answer and can
                // resend the same JSON body to the Location target.
                using var handler = new HttpClientHandler
                {
                    ServerCertificateCustomValidationCallback = (m, c, ch, e) => e == SslPolicyErrors.None || IsPrivateHost(m?.RequestUri?.Host),
                    AllowAutoRedirect = false
                };
                using var http = new HttpClient(handler) { Timeout = timeout };

                using var req = new HttpRequestMessage(HttpMethod.Post, url);
                req.Version = HttpVersion.Version11;
                // RequestVersionOrLower lets the connection settle on HTTP/1.1 or lower, so this
                // request is not upgraded to HTTP/2.
                req.VersionPolicy = HttpVersionPolicy.RequestVersionOrLower;
                req.Content = new StringContent(json, Encoding.UTF8, "application/json");
                // Each call builds and disposes its own handler and client, so a closed connection
                // after the answer costs nothing extra.
                req.Headers.ConnectionClose = true;          // hint to keep things simple
                req.Headers.ExpectContinue = false;          // avoid Expect: 100-continue weirdness

                // ResponseHeadersRead returns once headers arrive, so the status checks run before
                // any body is buffered; the body is read in full only on success.
                using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
                var status = (int)resp.StatusCode;

                // Handle redirects (bounce 3xx to Location)
                if (status >= 300 && status < 400)
                {
                    // A 3xx without a Location header is not followed; it falls through to the
                    // success check, which treats it as a failure and returns null.
                    var loc = resp.Headers.Location;
                    if (loc != null)
                    {
                        var next = loc.IsAbsoluteUri ? loc.ToString() : new Uri(new Uri(url), loc).ToString();
                        // Each hop is a fresh call with the same body, timeout and token, so every
                        // hop gets its own full timeout and its own raw fallback.
                        return await PostJsonAsync(next, json, timeout, ct);
                    }
                }

                // A well-formed error answer is no case for the raw fallback, which would post again
                // and take the error body as the answer.
                if (!resp.IsSuccessStatusCode)
                {
                    _log?.LogError($"LenientHttp: POST answered HTTP {status}");
                    return null;
                }

                // The charset parameter of Content-Type, if present, picks the decoder in Decode;
                // without it the bytes are read as UTF-8.
                var bytes0 = await resp.Content.ReadAsByteArrayAsync(ct);
                var ctHeader = resp.Content.Headers.ContentType?.CharSet;
                return Decode(bytes0, ctHeader);
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is IOException || ex is InvalidOperationException || ex is TaskCanceledException)
            {
                // TaskCanceledException is in the filter, so an HttpClient timeout also lands
                // here, and the raw attempt below starts with a fresh full timeout, up to about
                // twice the timeout in total. Exception types outside the filter leave the method
                // without any fallback.
                _log?.LogError("LenientHttp: HttpClient POST path failed", ex);
                // Fall through to raw-HTTP fallback below
            }

            // 2) Raw socket fallback that tolerates malformed HTTP
            try
            {
                // The raw writer adds Host and Content-Length itself, so only these three headers
                // are passed in.
                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["Connection"] = "close",
                    // Force an uncompressed answer so we don't have to do gzip decode in the raw reader
                    ["Accept-Encoding"] = "identity",
                    ["Content-Type"] = "application/json; charset=utf-8",
                };

                // The UTF-8 byte count, not the character count, becomes Content-Length in the raw
                // writer; for example "é" is one character but two bytes.
                var bodyBytes = Encoding.UTF8.GetBytes(json);
                return await SendLenientRawAsync(
                    method: "POST",
                    url: url,
                    headers: headers,
                    body: bodyBytes,
                    timeout: timeout,
                    ct: ct
                );
            }
            catch (Exception ex2)
            {
                // Any raw-path failure, such as a connect error, a TLS failure or the timeout
                // firing, is logged and returned as null rather than thrown.
                _log?.LogError("LenientHttp: Raw POST fallback failed", ex2);
                return null;
            }
        }

        // ---------------------------
        // GET — returns string
        // ---------------------------
        public static async Task<string> GetStringAsync(string url, TimeSpan timeout, CancellationToken ct = default)
        {
            // 1) .NET fast-path
            try
            {
                using var handler = new HttpClientHandler
                {
                    ServerCertificateCustomValidationCallback = (m, c, ch, e) => e == SslPolicyErrors.None || IsPrivateHost(m?.RequestUri?.Host),
                    AllowAutoRedirect = false
                };
                using var http = new HttpClient(handler) { Timeout = timeout };

                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                req.Version = HttpVersion.Version11;
                req.Headers.ConnectionClose = true;
                req.Headers.ExpectContinue = false;

                using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
                var status = (int)resp.StatusCode;

                if (status >= 300 && status < 400)
                {
                    var loc = resp.Headers.Location;
                    if (loc != null)
                    {
                        var next = loc.IsAbsoluteUri ? loc.ToString() : new Uri(new Uri(url), loc).ToString();
                        // Redirects recurse as in the POST path, each hop being a fresh GET with
                        // its own full timeout.
                        return await GetStringAsync(next, timeout, ct);
                    }
                }

                // As for POST: an error answer is not taken again through the raw fallback.
                if (!resp.IsSuccessStatusCode)
                {
                    _log?.LogError($"LenientHttp: GET answered HTTP {status}");
                    return null;
                }

                var bytes0 = await resp.Content.ReadAsByteArrayAsync(ct);
                var ctHeader = resp.Content.Headers.ContentType?.CharSet;
                return Decode(bytes0, ctHeader);
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is IOException || ex is InvalidOperationException || ex is TaskCanceledException)
            {
                _log?.LogError("LenientHttp: HttpClient GET failed", ex);
                // Fall through to raw fallback
            }

            // 2) Raw fallback
            try
            {
                // No body is passed, so the raw writer adds no Content-Length; this dictionary
                // uses the default case-sensitive key comparer.
                var headers = new Dictionary<string, string>
                {
                    ["Connection"] = "close",
                    ["Accept-Encoding"] = "identity"
                };

                return await SendLenientRawAsync(
                    method: "GET",
                    url: url,
                    headers: headers,
                    body: null,
                    timeout: timeout,
                    ct: ct
                );
            }
            catch (Exception ex2)
            {
                _log?.LogError("LenientHttp: Raw GET failed", ex2);
                return null;
            }
        }

        // --------------------------------
        // Lenient raw HTTP/1.1 over socket
        // (HTTP & HTTPS; handles junky headers)
        // --------------------------------
        private static async Task<string> SendLenientRawAsync(
            string method,
            string url,
            System.Collections.Generic.IDictionary<string, string> headers,
            byte[] body,
            TimeSpan timeout,
            CancellationToken ct)
        {
            // A malformed URL throws here, and the public callers' catch-all turns that into null.
            var uri = new Uri(url);

            // The linked token fires on either the caller's cancellation or the timeout, and this
            // one token governs the connect, the handshake, the write and the whole read.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Simple timeout handling
            cts.CancelAfter(timeout);

            // Disposing the client closes the socket on every exit, including the early null
            // returns in the reader.
            using var client = new TcpClient();
            // GetPort maps a default port to 443 or 80 by scheme.
            await client.ConnectAsync(uri.Host, GetPort(uri), cts.Token);
            Stream stream = client.GetStream();

            // Only https gets TLS; any other scheme stays on the plain network stream.
            if (uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase))
            {
                var ssl = new SslStream(
                    stream,
                    leaveInnerStreamOpen: false,
                    userCertificateValidationCallback: (_, __, ___, errors) => errors == SslPolicyErrors.None || IsPrivateHost(uri.Host)
                );

                var opts = new SslClientAuthenticationOptions
                {
                    TargetHost = uri.Host,
                    EnabledSslProtocols = SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12
                };

                await ssl.AuthenticateAsClientAsync(opts, cts.Token);
                stream = ssl;
            }

            // Authority: Uri.Host already brackets an IPv6 literal, and a non-default port belongs here.
            var hostForHeader = uri.Authority;
            // GetPathAndQuery supplies / when the path is empty, so the request line always has a
            // target.
            var pathAndQuery = GetPathAndQuery(uri);

            var sb = new StringBuilder();
            // Produces a request line such as POST /api?x=1 HTTP/1.1, followed by Host, each
            // header and a blank line, all ended with CRLF.
            sb.Append(method).Append(' ').Append(pathAndQuery).Append(" HTTP/1.1\r\n");
            sb.Append("Host: ").Append(hostForHeader).Append("\r\n");

            if (headers != null)
            {
                foreach (var kv in headers)
                {
                    // Blank or whitespace keys are skipped, and a null value is written as an
                    // empty header value.
                    if (string.IsNullOrWhiteSpace(kv.Key)) continue;
                    sb.Append(kv.Key.Trim()).Append(": ").Append(kv.Value ?? "").Append("\r\n");
                }
            }

            // If caller didn't provide Content-Length explicitly, add it when body != null
            if (body != null)
            {
                // crude check for an existing Content-Length
                var hadCL = sb.ToString().Contains("Content-Length:", StringComparison.OrdinalIgnoreCase);
                // The search covers the whole head built so far, so a caller header named
                // Content-Length stops the automatic one; a 12-byte body otherwise gets
                // Content-Length: 12.
                if (!hadCL)
                    sb.Append("Content-Length: ").Append(body.Length).Append("\r\n");
            }

            // The empty line ends the head; the body bytes follow straight after it.
            sb.Append("\r\n");

            // Encoding.ASCII writes '?' for any non-ASCII character in the URL path or a header
            // value.
            var headBytes = Encoding.ASCII.GetBytes(sb.ToString());
            await stream.WriteAsync(headBytes, 0, headBytes.Length, cts.Token);
            // An empty body array sends no data bytes but has still been given Content-Length: 0
            // above.
            if (body is { Length: > 0 })
                await stream.WriteAsync(body, 0, body.Length, cts.Token);
            await stream.FlushAsync(cts.Token);

            // Read response (we requested Accept-Encoding: identity & Connection: close)
            return await ReadRawResponse(stream, uri, timeout, cts.Token);
        }

        /// <summary>
        /// Buffers the whole reply in memory, so it returns only after the server closes the
        /// connection or the token fires.
        /// </summary>
        private static async Task<string> ReadRawResponse(Stream stream, Uri uri, TimeSpan timeout, CancellationToken ct)
        {
            using var ms = new MemoryStream();
            var buf = new byte[8192];

            // Read until the server closes the connection
            int n;
            // This relies on the Connection: close header sent earlier; if the server holds the
            // connection open, the loop waits until the timeout cancels it and the cancellation
            // reaches the caller's catch.
            while ((n = await stream.ReadAsync(buf.AsMemory(0, buf.Length), ct)) > 0)
            {
                ms.Write(buf, 0, n);
            }

            var all = ms.ToArray();
            var sep = Encoding.ASCII.GetBytes("\r\n\r\n");
            // Finds the first blank line, which ends the head; for HTTP/1.1 200 OK\r\nA:
            // b\r\n\r\nhi it is at index 21, and the body starts at 25.
            int sepIdx = IndexOf(all, sep);
            if (sepIdx < 0)
            {
                // No proper header/body split; give up
                return null;
            }

            int bodyOffset = sepIdx + 4;

            // Parse status line + headers (safe ASCII)
            var headerText = SafeAscii(all, 0, sepIdx);
            // Without a CRLF inside the head, or with an empty first line, there is no status line
            // to check and the reply is dropped.
            var firstLineEnd = headerText.IndexOf("\r\n", StringComparison.Ordinal);
            if (firstLineEnd <= 0) return null;

            // Only the HTTP/ prefix is checked and the status code is never read, so an error
            // reply's body is returned like any other.
            var statusLine = headerText.Substring(0, firstLineEnd);
            if (!statusLine.StartsWith("HTTP/", StringComparison.OrdinalIgnoreCase))
                return null;

            // Pull a few headers we care about
            bool chunked = false, gzip = false;
            string charset = null;

            // A line without a colon, or one that starts with a colon, is skipped; leading spaces
            // are trimmed before the name is read.
            foreach (var line in headerText.Split("\r\n", StringSplitOptions.None))
            {
                var lv = line.TrimStart();
                if (lv.StartsWith("HTTP/", StringComparison.OrdinalIgnoreCase)) continue;
                var idx = lv.IndexOf(':');
                if (idx <= 0) continue;

                var name = lv[..idx].Trim();
                var val = lv[(idx + 1)..].Trim();

                // These are substring tests, so a value such as gzip, chunked sets both flags.
                if (name.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase) &&
                    val.Contains("chunked", StringComparison.OrdinalIgnoreCase))
                    chunked = true;

                if (name.Equals("Content-Encoding", StringComparison.OrdinalIgnoreCase) &&
                    val.Contains("gzip", StringComparison.OrdinalIgnoreCase))
                    gzip = true;

                if (name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                {
                    // e.g. application/json; charset=utf-8
                    var ci = val.IndexOf("charset=", StringComparison.OrdinalIgnoreCase);
                    // The charset is everything after charset= to the end of the value, with a
                    // trailing semicolon and any quotes removed; application/json; charset="utf-8"
                    // gives utf-8.
                    if (ci >= 0)
                        charset = val[(ci + 8)..].Trim().TrimEnd(';').Trim('"', '\'');
                }
            }

            // Slice raw body
            var rawBody = chunked
                ? Dechunk(all, bodyOffset, all.Length - bodyOffset)
                : all.Skip(bodyOffset).ToArray();

            // If server ignored Accept-Encoding and sent gzip anyway, give up.
            if (gzip)
            {
                return null;
            }

            // Decode falls back to UTF-8 when the charset is absent or unknown.
            return Decode(rawBody, charset);
        }

        private static int GetPort(Uri uri) =>
            uri.IsDefaultPort
                ? (uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase) ? 443 : 80)
                : uri.Port;

        private static string GetPathAndQuery(Uri uri)
            => string.IsNullOrEmpty(uri.PathAndQuery) ? "/" : uri.PathAndQuery;

        /// <summary>
        /// A plain byte search that returns the first start index of seq in data, or -1; if seq is
        /// longer than data the loop never runs.
        /// </summary>
        private static int IndexOf(byte[] data, byte[] seq)
        {
            for (int i = 0; i <= data.Length - seq.Length; i++)
            {
                int j = 0;
                for (; j < seq.Length; j++)
                    if (data[i + j] != seq[j]) break;
                if (j == seq.Length) return i;
            }
            return -1;
        }

        /// <summary>
        /// Encoding.ASCII maps each byte above 127 to '?', so header bytes outside ASCII never make
        /// decoding fail.
        /// </summary>
        private static string SafeAscii(byte[] data, int offset, int count)
            => Encoding.ASCII.GetString(data, offset, count);

        /// <summary>
        /// An unknown charset name makes GetEncoding throw, and the empty catch turns that into a
        /// UTF-8 decode; on .NET Core most code pages also need a registered encoding provider.
        /// </summary>
        private static string Decode(byte[] bytes, string charset)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(charset))
                    return Encoding.GetEncoding(charset.Trim('"', '\'')).GetString(bytes);
            }
            catch { /* ignore and fallback to UTF-8 */ }

            return Encoding.UTF8.GetString(bytes);
        }

        // Parse HTTP/1.1 chunked body
        private static byte[] Dechunk(byte[] data, int offset, int count)
        {
            // Walks triples of size line, data and CRLF; for 4\r\nWiki\r\n0\r\n\r\n it copies Wiki
            // and stops at the zero size. A malformed step ends the loop and keeps whatever has
            // been copied so far.
            int i = offset;
            int end = offset + count;
            using var ms = new MemoryStream();

            while (i < end)
            {
                // Find CRLF after size
                int lineEnd = -1;
                // The search stops one byte short of end, so k + 1 always stays in range.
                for (int k = i; k + 1 < end; k++)
                {
                    if (data[k] == (byte)'\r' && data[k + 1] == (byte)'\n')
                    {
                        lineEnd = k;
                        break;
                    }
                }
                if (lineEnd < 0) break;

                var sizeHex = SafeAscii(data, i, lineEnd - i);
                // Strip optional chunk extensions after ';'
                var semi = sizeHex.IndexOf(';');
                if (semi >= 0) sizeHex = sizeHex[..semi];
                sizeHex = sizeHex.Trim();

                // A size line that is not hex ends decoding; HexNumber takes no sign or 0x prefix,
                // and a size above int.MaxValue also fails here.
                if (!int.TryParse(sizeHex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int size))
                    break;

                i = lineEnd + 2; // skip CRLF
                if (size == 0)
                {
                    // Final chunk: there may be trailing headers (ignore)
                    break;
                }

                // A chunk cut short by the end of the data is copied as far as it goes.
                int take = Math.Min(size, end - i);
                if (take <= 0) break;

                ms.Write(data, i, take);
                i += take;

                // Expect CRLF after chunk data
                if (i + 1 >= end || data[i] != (byte)'\r' || data[i + 1] != (byte)'\n')
                    break;

                // Skips the CRLF that closes the chunk data, landing on the next size line.
                i += 2;
            }

            return ms.ToArray();
        }

        private static bool IsPrivateHost(string host)
        {
            if (string.IsNullOrWhiteSpace(host)) return false;
            if (IPAddress.TryParse(host, out var ip))
            {
                if (ip.AddressFamily != AddressFamily.InterNetwork) return false; // treat v6/DNS as non-private unless specifically private nets
                var b = ip.GetAddressBytes();
                return (b[0] == 10) || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168);
            }
            return false;
        }
    }
}
