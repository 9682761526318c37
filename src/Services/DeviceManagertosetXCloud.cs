using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace RenraTo.Services
{
    /// <summary>
    /// The daily code that lets a user who forgot the password reach ChangePassword. It is derived
    /// from the date alone, so it is the same all day on every machine.
    /// </summary>
    public static class DeviceManagertosetXCloud
    {
        /// <summary>
        /// The first length (1..64) upper-case hex characters of the SHA-256 of the date.
        /// </summary>
        public static string GeneratePasswordV3(DateTime date, int length)
        {
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
            return Convert.ToHexString(hash)[..length];
        }
    }
}
