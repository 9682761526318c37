/*
 * Holds one discovered device's identity, network and port details, and mode settings; numbers and
 * the flag are nullable so absent values stay null.
 */
using System;

namespace RenraTo.Models
{
    public sealed class DiscoveredDeviceDto
    {
        // Basic device info
        public string HostName { get; set; }
        public string Mac { get; set; }
        public string Serial { get; set; }
        public string ProductId { get; set; }
        public string Version { get; set; }
        public string BuildDate { get; set; }
        public string OtherFunction { get; set; }

        // Network
        public string Ip { get; set; }
        public string Gateway { get; set; }
        public string SubnetMask { get; set; }

        // Ports
        public int? HttpPort { get; set; }
        /// <summary>
        /// int? keeps a missing port null instead of reading it as port 0.
        /// </summary>
        public int? TcpPort { get; set; }
        public int? UdpPort { get; set; }
        public int? SslPort { get; set; }

        // Device info
        public string MonMode { get; set; }
        public int? ChannelNum { get; set; }
        public int? DeviceType { get; set; }
        /// <summary>
        /// bool? keeps an unknown requirement null, distinct from false.
        /// </summary>
        public bool? RequiresPassword { get; set; }
    } // class
} // namespace
