/*
 * Holds one device's connection details and login credentials, all as strings, plus the time the
 * entry was saved.
 */
using System;

namespace RenraTo
{
    public class DeviceInfo
    {
        public string Name { get; set; }
        public string Ip { get; set; }
        public string DeviceType { get; set; }
        public string Port { get; set; }
        public string DeviceId { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Product { get; set; }
        public DateTime SavedAt { get; set; }
    }
}
