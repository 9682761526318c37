/*
 * Holds one user account row: credentials, security setting, display preferences and lockout
 * counters.
 */
namespace RenraTo.Models
{
    public class RegistrationRow
    {
        public long Id { get; set; } // Database primary key
        public string Username { get; set; }
        public string Email { get; set; }
        public string Password { get; set; }
        public string Security { get; set; }
        public bool AutoLogin { get; set; }
        public string Remarks { get; set; }
        /// <summary>
        /// Defaults to ".avi" so a new row has a video format before one is stored.
        /// </summary>
        public string VideoFileFormat { get; set; } = ".avi";
        public string PlayBacksystemPath { get; set; }
        public string SysShowallchannel { get; set; }
        public string LockDatetime { get; set; }
        /// <summary>
        /// Both lockout counters start at zero for a new account.
        /// </summary>
        public int LockCount { get; set; } = 0;
        public int InvalidAttempts { get; set; } = 0;
        /// <summary>
        /// Nullable so an account can have no password change time recorded.
        /// </summary>
        public string? PasswordChangedAt { get; set; }
    }
}
