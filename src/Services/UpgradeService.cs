using System.Text.Json;
using System.Threading.Tasks;

namespace RenraTo.Services
{
    /// <summary>
    /// Checks a recorder's account over its web API (login.cgi). Never throws: a refusal or a
    /// recorder that does not answer gives an empty salt and a message for the user.
    /// </summary>
    public class UpgradeService
    {
        /// <summary>
        /// (salt, "") when the recorder takes the account, else ("", reason).
        /// </summary>
        public async Task<(string, string)> ConnectAndGetSaltAsync(string ip, string username, string password)
        {
            var answer = await RecorderCgi.PostAsync(ip, "login.cgi", username, password);
            if (answer is not { } root)
                return ("", $"The device at {ip} did not answer.");

            var error = RecorderCgi.Error(root);
            if (error != null)
                return ("", error);

            var salt = root.TryGetProperty("salt", out var s) && s.ValueKind == JsonValueKind.String ? s.GetString() : null;
            return string.IsNullOrEmpty(salt) ? ("", $"The device at {ip} sent no salt.") : (salt, "");
        }
    }
}
