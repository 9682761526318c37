/*
 * Derives a machine identifier by hashing three values into an uppercase SHA-256 hex string: the
 * BIOS serial number and system product UUID read through WMI, and the MachineGuid registry value.
 * The value is computed on the first request and cached for the life of the instance. Any piece
 * that cannot be read is replaced by a fixed marker, so an id is still formed.
 */
using System;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace RenraTo.Services
{
    public sealed class UniqIdService
    {
        /// <summary>
        /// With isThreadSafe true, ComputeUniqueId runs once even when several threads ask for the
        /// id at the same time.
        /// </summary>
        private readonly Lazy<string> _cachedUniqueId;

        public UniqIdService()
        {
            _cachedUniqueId = new Lazy<string>(ComputeUniqueId, isThreadSafe: true);
        }

        /// <summary>
        /// Returns a cached unique machine id (SHA256 hex). Fast after first call.
        /// </summary>
        public string GetUniqueId() => _cachedUniqueId.Value;

        // ------------------ helpers ------------------
        private string ComputeUniqueId()
        {
            try
            {
                // Collect stable hardware/OS identifiers
                string biosSerial = TryGetWmiProperty("Win32_BIOS", "SerialNumber");
                string motherboardId = TryGetWmiProperty("Win32_ComputerSystemProduct", "UUID");
                string machineGuid = TryGetMachineGuidFromRegistry();      // fallback / extra entropy

                // The labels and || separators keep the fields apart, so text shifting from one
                // field to the next changes the hash.
                string combined = $"BIOS:{biosSerial}||BOARD:{motherboardId}||MG:{machineGuid}";
                return ComputeSha256Hex(combined);
            }
            catch (Exception)
            {
                // Extremely unlikely fallback: hash of the current timestamp
                return ComputeSha256Hex("FALLBACK_" + DateTime.UtcNow.ToString("o"));
            }
        }


        private static string TryGetMachineGuidFromRegistry()
        {
            try
            {
                string path = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography";
                var value = Registry.GetValue(path, "MachineGuid", null);
                if (value != null)
                {
                    var s = value.ToString().Trim();
                    if (!string.IsNullOrWhiteSpace(s)) return s;
                }
            }
            catch { }
            // Marker returned when the value is missing, unreadable or blank.
            return "UNKNOWN_MACHINEGUID";
        }

        private static string TryGetWmiProperty(string wmiClass, string propertyName)
        {
            try
            {
                string query = $"SELECT {propertyName} FROM {wmiClass}";
                using (var searcher = new ManagementObjectSearcher(query))
                using (var coll = searcher.Get())
                {
                    // Returns the first instance with a non-blank value; instances that throw or
                    // hold blanks are passed over.
                    foreach (ManagementObject mo in coll)
                    {
                        try
                        {
                            object val = mo[propertyName];
                            if (val != null)
                            {
                                string s = val.ToString().Trim();
                                if (!string.IsNullOrWhiteSpace(s)) return s;
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }
            // The marker names the class and property, for example
            // UNKNOWN_Win32_BIOS_SerialNumber, so two missing parts stay distinct in the combined
            // string.
            return $"UNKNOWN_{wmiClass}_{propertyName}";
        }

        private static string ComputeSha256Hex(string input)
        {
            using (var sha = SHA256.Create())
            {
                var bytes = Encoding.UTF8.GetBytes(input);
                var hash = sha.ComputeHash(bytes);
                var sb = new StringBuilder(hash.Length * 2);
                // X2 writes two uppercase hex digits per byte, so the 32-byte hash becomes 64
                // characters; for example, byte 10 gives 0A.
                foreach (var b in hash) sb.Append(b.ToString("X2"));
                return sb.ToString();
            }
        }
    }
}
