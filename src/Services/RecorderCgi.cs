using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace RenraTo.Services
{
    /// <summary>
    /// The recorder's web API: a JSON body with the account is posted to
    /// http://{ip}/cgi-bin/{name}, and the recorder answers with a JSON object. Null when the
    /// recorder does not answer in time or the answer is not a JSON object.
    /// </summary>
    internal static class RecorderCgi
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

        public static async Task<JsonElement?> PostAsync(string ip, string name, string username, string password, CancellationToken ct = default)
        {
            try
            {
                var body = JsonSerializer.Serialize(new { username, password });
                var answer = await LenientHttp.PostJsonAsync($"http://{ip}/cgi-bin/{name}", body, Timeout, ct);
                if (string.IsNullOrWhiteSpace(answer)) return null;

                using var doc = JsonDocument.Parse(answer);
                return doc.RootElement.ValueKind == JsonValueKind.Object ? doc.RootElement.Clone() : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        // The recorder's refusal, or null when it accepted.
        public static string? Error(JsonElement answer)
            => answer.TryGetProperty("error", out var e) ? e.ToString() : null;
    }
}
