// A stand-in for the recorder's web API (login.cgi and channels.cgi, as the README documents
// it): it serves one account and one channel list on port 80 of a loopback address.
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace RenraTo.Stubs
{
    /// <summary>
    /// A stand-in for the recorder's web API. Answers POST http://{ip}/cgi-bin/login.cgi with a new
    /// salt and /cgi-bin/channels.cgi with the channel list, for the one account it was given;
    /// any other account gets {"error":…}.
    /// Usage: RecorderWebApi IP USERNAME PASSWORD CHANNELS.json, where CHANNELS.json holds
    /// [{"index":0,"name":"…","recording":true,"videoLoss":false,"bitrateKbps":2048}, …].
    /// </summary>
    public sealed class RecorderWebApi : IDisposable
    {
        public const string Refusal = "Invalid username or password.";
        private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
        private readonly HttpListener _listener = new();
        private readonly string _username;
        private readonly string _password;
        private readonly IReadOnlyList<RecorderChannel> _channels;

        public RecorderWebApi(string ip, string username, string password, IReadOnlyList<RecorderChannel> channels)
        {
            _username = username;
            _password = password;
            _channels = channels;
            _listener.Prefixes.Add($"http://{ip}:80/cgi-bin/");
            _listener.Start();
            _ = ServeAsync();
        }

        public static async Task Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.Error.WriteLine("usage: RecorderWebApi IP USERNAME PASSWORD CHANNELS.json");
                Environment.ExitCode = 2;
                return;
            }
            var channels = JsonSerializer.Deserialize<List<RecorderChannel>>(File.ReadAllText(args[3]), Json)!;
            using var api = new RecorderWebApi(args[0], args[1], args[2], channels);
            Console.WriteLine($"Recorder web API on http://{args[0]}/cgi-bin/ (Ctrl+C stops it)");
            await Task.Delay(Timeout.Infinite);
        }

        public void Dispose() => _listener.Close();

        // One request at a time, until the listener is closed.
        private async Task ServeAsync()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }

                using var response = context.Response;
                var answer = context.Request.HttpMethod == "POST" ? Answer(context.Request) : null;
                if (answer == null)
                {
                    response.StatusCode = 404;
                    continue;
                }
                response.ContentType = "application/json; charset=utf-8";
                var body = JsonSerializer.SerializeToUtf8Bytes(answer, Json);
                await response.OutputStream.WriteAsync(body);
            }
        }

        // The answer to a login.cgi or channels.cgi post, or null for any other path.
        private object? Answer(HttpListenerRequest request)
        {
            var name = request.Url!.AbsolutePath;
            if (name != "/cgi-bin/login.cgi" && name != "/cgi-bin/channels.cgi")
                return null;

            Account? account;
            try { account = JsonSerializer.Deserialize<Account>(request.InputStream, Json); }
            catch (JsonException) { account = null; }
            if (account == null || account.Username != _username || account.Password != _password)
                return new { error = Refusal };

            return name == "/cgi-bin/login.cgi"
                ? new { salt = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)) }
                : new { channels = _channels };
        }

        private sealed record Account(string? Username, string? Password);
    }

    /// <summary>One channel as channels.cgi lists it (index 0-based).</summary>
    public sealed record RecorderChannel(int Index, string Name, bool Recording, bool VideoLoss, int BitrateKbps);
}
