using System;
using System.Collections.Generic;

namespace RenraTo.Services
{
    /// <summary>
    /// The IPs of the devices that changed, trimmed and without duplicates.
    /// </summary>
    public class DevicesChangedEventArgs : EventArgs
    {
        public IReadOnlyList<string> Ips { get; }
        public DevicesChangedEventArgs(IReadOnlyList<string> ips) { Ips = ips; }
    }
}
