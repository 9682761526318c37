/*
 * Carries a device id and the credentials for logging into it.
 */
namespace RenraTo.Models
{
    public class LoginRequest
    {
        public string deviceId { get; set; } // Device Id
        public string Username { get; set; } // UserName
        public string Password { get; set; } // Password
    }
}
