/*
 * Declares device discovery: a timed, cancellable scan returning a list of devices, and a lookup
 * by IP whose result may be null, behind a disposable service.
 */
using RenraTo.Models;

namespace RenraTo.Services
{
    public interface IDeviceDiscoveryService : IDisposable
    {
        Task<IReadOnlyList<DiscoveredDeviceDto>> DiscoverAsync(int timeoutMs,
            int seq = 0, bool checkAuth = false, CancellationToken ct = default);

        Task<DiscoveredDeviceDto?> FindByIpAsync(string ip,
            int timeoutMs = 6000, bool checkAuth = true, CancellationToken ct = default);
    }
}
