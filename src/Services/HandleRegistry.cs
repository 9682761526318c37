using System;
using System.Collections.Concurrent;

namespace RenraTo.Services
{
    /// <summary>
    /// Which SDK user session serves each device, and which device each playback and download
    /// handle belongs to. Safe to use from the SDK's callback threads.
    /// </summary>
    public class HandleRegistry
    {
        private readonly ConcurrentDictionary<string, int> _users = new(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<long, (string DevId, IntPtr HWnd)> _playbacks = new();
        private readonly ConcurrentDictionary<long, string> _downloads = new();

        public void SetUser(string devId, int hUser) => _users[devId] = hUser;

        public void RemoveUser(string devId) => _users.TryRemove(devId, out _);

        public bool TryGetUser(string devId, out int hUser) => _users.TryGetValue(devId, out hUser);

        public void MapPlayback(long handle, string devId, IntPtr hWnd = default) => _playbacks[handle] = (devId, hWnd);

        public void UnmapPlayback(long handle) => _playbacks.TryRemove(handle, out _);

        public IntPtr GetHwndForPlayback(long handle)
            => _playbacks.TryGetValue(handle, out var p) ? p.HWnd : IntPtr.Zero;

        public void MapDownload(long handle, string devId) => _downloads[handle] = devId;

        public void UnmapDownload(long handle) => _downloads.TryRemove(handle, out _);
    }
}
