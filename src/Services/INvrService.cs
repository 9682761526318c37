/*
 * Declares queries against a device addressed by IP with credentials, returning its display names
 * and its disabled channels; only the first call is cancellable.
 */
using RenraTo.Models;

namespace RenraTo.Services
{
    public interface INvrService
    {
        Task<IReadOnlyList<string>> GetDisplayNamesAsync(string ip, string username, string password, CancellationToken ct = default);

        Task<IReadOnlyList<DisabledChannelDto>> GetDisabledChannelsAsync(
            string ip,
            string username,
            string password);

    }
}
