using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RenraTo.Models;

namespace RenraTo.Services
{
    /// <summary>
    /// Reads a recorder's channel list over its web API (channels.cgi). A refusal, no answer, a
    /// timeout or a malformed list gives an empty list.
    /// </summary>
    public class NvrService : INvrService
    {
        public Task<IReadOnlyList<string>> GetDisplayNamesAsync(string ip, string username, string password, CancellationToken ct = default)
            => ReadChannelsAsync(ip, username, password, ch => ch.GetProperty("name").GetString() ?? "", ct);

        public Task<IReadOnlyList<DisabledChannelDto>> GetDisabledChannelsAsync(string ip, string username, string password)
            => ReadChannelsAsync(ip, username, password, ch => new DisabledChannelDto
            {
                Index = ch.GetProperty("index").GetInt32(),
                Recording = ch.GetProperty("recording").GetBoolean(),
                VideoLoss = ch.GetProperty("videoLoss").GetBoolean(),
                BitrateKbps = ch.GetProperty("bitrateKbps").GetInt32()
            }, default);

        private static async Task<IReadOnlyList<T>> ReadChannelsAsync<T>(string ip, string username, string password,
            Func<JsonElement, T> read, CancellationToken ct)
        {
            var answer = await RecorderCgi.PostAsync(ip, "channels.cgi", username, password, ct);
            try
            {
                if (answer is { } root && RecorderCgi.Error(root) == null)
                    return root.GetProperty("channels").EnumerateArray().Select(read).ToList();
            }
            catch (Exception)
            {
                // A list in another shape counts as no list.
            }
            return Array.Empty<T>();
        }
    }
}
