/*
 * Keeps the application's local state in one SQLite file under the user's local application data
 * folder. The static constructor fixes the path and connection string, registers the native SQLite
 * provider and creates every table before any other member runs. Each public method then opens its
 * own short-lived connection, runs one or a few parameterized statements and disposes it, so no
 * connection or transaction is shared between calls. The methods cover device credentials and live
 * links, user registrations with lockout counters and a password history checked inside a
 * transaction, login and display settings, and saved RTSP screen layouts. Separately,
 * OnDevicesChanged cleans a list of IPs and raises DevicesChanged so listeners can refresh.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Text;
using Microsoft.Data.Sqlite;
using RenraTo.Models;

namespace RenraTo.Services
{
    /// <summary>
    /// All state is static and built once by the static constructor, so the first touch of any
    /// member creates the folder and the tables.
    /// </summary>
    public static class DeviceDbService
    {
        /// <summary>
        /// Full path of the database file, built in the static constructor from
        /// LocalApplicationData plus a RenraTo subfolder; InitializeDatabase creates that folder if
        /// it is missing.
        /// </summary>
        private static string DbPath;

        /// <summary>
        /// Set once in the static constructor and reused by every method to open a fresh
        /// connection.
        /// </summary>
        private static readonly string ConnectionString;

        /// <summary>
        /// Raised only by OnDevicesChanged, with a null sender and a list that already has no
        /// blanks or case-insensitive duplicates.
        /// </summary>
        public static event EventHandler<DevicesChangedEventArgs> DevicesChanged;

        /// <summary>
        /// Runs once, before the first use of any member. Path and connection string must be set
        /// before InitializeDatabase, which reads both.
        /// </summary>
        static DeviceDbService()
        {
            DbPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "RenraTo",
                "RenraTo.db"
            );

            ConnectionString = $"Data Source={DbPath};Password=DB_PASSWORD_PLACEHOLDER;";

            // Registers the native SQLite provider before the first SqliteConnection is opened in
            // InitializeDatabase.
            SQLitePCL.Batteries_V2.Init();
            InitializeDatabase();
        }

        /// <summary>
        /// Creates the folder and the tables. Every statement uses CREATE TABLE IF NOT EXISTS, so
        /// an existing table is left as it is, and a column added to the SQL later will not appear
        /// in it. Any exception goes to ShowInitError instead of escaping the static constructor.
        /// </summary>
        private static void InitializeDatabase()
        {
            try
            {
                var dir = Path.GetDirectoryName(DbPath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                using var conn = new SqliteConnection(ConnectionString);
                conn.Open();

                using (var pragma = conn.CreateCommand())
                {
                    pragma.CommandText = "PRAGMA foreign_keys = ON;";
                    pragma.ExecuteNonQuery();
                }

                // Create table if it doesn't exist
                var createSql = @"
                CREATE TABLE IF NOT EXISTS DiscoveredDevices (
                    Id              INTEGER PRIMARY KEY AUTOINCREMENT,
                    HostName        TEXT,
                    Mac             TEXT,
                    Serial          TEXT,
                    CloudDeviceToken TEXT,
                    CloudDeviceTokenExpireAt  TEXT,
                    ProductId       TEXT,
                    Version         TEXT,
                    BuildDate       TEXT,
                    OtherFunction   TEXT,
                    LoginType       TEXT,
                    ProductSeries   TEXT,
                    DeviceName      TEXT,
                    Ip              TEXT,
                    UserName        TEXT,
                    Password        TEXT,
                    GroupName       TEXT,
                    Gateway         TEXT,
                    SubnetMask      TEXT,
                    HttpPort        INTEGER,
                    TcpPort         INTEGER,
                    UdpPort         INTEGER,
                    SslPort         INTEGER,
                    MonMode         TEXT,
                    ChannelNum      INTEGER,
                    DeviceType      INTEGER,
                    RequiresPassword INTEGER,
                    Manufacturer    TEXT,
                    ConnectedStatus TEXT,
                    PswdStatus TEXT,
                    RecordStatus TEXT,
                    VideoLossStatus TEXT,
                    Remarks    TEXT,
                    RecordStorage TEXT,
                    AbilityJson TEXT,
                    LiveViewStatus TEXT,   
                    IPsLiveLink         TEXT,
                    IPsLiveLinkTimeUtc   TEXT
                );";


                // EnsureColumnExists swallows its own exceptions, so whatever happens here,
                // creation of the tables below still goes on.
                EnsureColumnExists(conn, "NVRDVRTable", "LiveViewStatus", "TEXT");

                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = createSql;
                    cmd.ExecuteNonQuery();
                }

                var createRegistrationSql = @"
                    CREATE TABLE IF NOT EXISTS Registration (
                        Id        INTEGER PRIMARY KEY AUTOINCREMENT,
                        Username  TEXT,
                        Email     TEXT NOT NULL UNIQUE,
                        Password  TEXT NOT NULL,
                        Security  TEXT,
                        AutoLogin INTEGER NOT NULL DEFAULT 0,
                        Remarks   TEXT,
                        Datetime       TEXT,
                        LockDatetime   TEXT,     -- timestamp when account was locked
                        LockCount      INTEGER DEFAULT 0,  -- number of times account has been locked
                        InvalidAttempts INTEGER DEFAULT 0, -- number of invalid attempts since last lock
   
                        PasswordChangedAt TEXT,
                        Password_old_1 TEXT,
                        Password_old_2 TEXT,
                        Password_old_3 TEXT,
                        Password_old_4 TEXT,
                        Password_old_5 TEXT,
                        Password_old_6 TEXT,
                        Password_old_7 TEXT,
                        Password_old_8 TEXT,
                        Password_old_9 TEXT,
                        Password_old_10 TEXT,
                        Password_old_11 TEXT,
                        Password_old_12 TEXT,
                        Password_old_13 TEXT,
                        Password_old_14 TEXT,
                        Password_old_15 TEXT,
                        Password_old_16 TEXT,
                        Password_old_17 TEXT,
                        Password_old_18 TEXT,
                        Password_old_19 TEXT,
                        Password_old_20 TEXT,
                        Password_old_21 TEXT,
                        Password_old_22 TEXT,
                        Password_old_23 TEXT,
                        Password_old_24 TEXT,

                        SysShowallchannel TEXT,
                        Alter64Warning    TEXT ,
                        PlayBacksystemPath TEXT,
                        VideoFileFormat TEXT
                    );";

                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = createRegistrationSql;
                    cmd.ExecuteNonQuery();
                }


                var createNvrDvrSql = @"
                CREATE TABLE IF NOT EXISTS NVRDVRTable (
                    Id              INTEGER PRIMARY KEY AUTOINCREMENT,
                    Ip              TEXT,
                    Serial          TEXT,
                    ChannelCount    TEXT,
                    ChannelName     TEXT,
                    RecordStatus    TEXT,
                    VideoLossStatus TEXT,
                    ConnectedStatus TEXT,
                    Remarks         TEXT,
                    LiveViewStatus    TEXT,
                    NvrLiveLink    TEXT,
                    NvrLiveLinkTimeUtc    TEXT
                );";

                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = createNvrDvrSql;
                    cmd.ExecuteNonQuery();
                }


                // Create view table if it doesn't exist
                var createViewSql = @"
                CREATE TABLE IF NOT EXISTS ViewTable (
                    Id          INTEGER PRIMARY KEY AUTOINCREMENT,
                    DDId        INTEGER,        
                    IpAddress   TEXT,
                    ViewName    TEXT,
                    Channel    TEXT
                    
                );";

                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = createViewSql;
                    cmd.ExecuteNonQuery();
                }

                var createTourConfigSql = @"
CREATE TABLE IF NOT EXISTS TourConfig (
    Id              INTEGER PRIMARY KEY AUTOINCREMENT,
    TourName        TEXT NOT NULL,
    ProjectName     TEXT NOT NULL,
    IpsList         TEXT NOT NULL,          -- '192.168.1.10:1,192.168.1.20:2'
    DefaultChannel  INTEGER DEFAULT 0,      -- Default channel if not specified in IpsList
    StayTime        INTEGER NOT NULL DEFAULT 20,
    Layout          INTEGER NOT NULL DEFAULT 1,
    CreatedAt       TEXT NOT NULL,
    Remarks         TEXT
);";
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = createTourConfigSql;
                    cmd.ExecuteNonQuery();
                }

                var createRtspScreenConfigSql = @"
CREATE TABLE IF NOT EXISTS RtspScreenConfig (
    Id        INTEGER PRIMARY KEY AUTOINCREMENT,
    Screen1   TEXT,
    Screen2   TEXT,
    Screen3   TEXT,
    Screen4   TEXT,
    SavedAt   TEXT
);";
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = createRtspScreenConfigSql;
                    cmd.ExecuteNonQuery();
                }

                var createLoginSettingsSql = @"
CREATE TABLE IF NOT EXISTS LoginSettings (
    Email         TEXT PRIMARY KEY,
    AutoLogin     INTEGER NOT NULL DEFAULT 0,
    LastLoginUtc  TEXT
);";
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = createLoginSettingsSql;
                    cmd.ExecuteNonQuery();
                }

            }
            catch (Exception ex)
            {
                // After an error the class still loads, and later calls use the same connection
                // string against whatever tables exist.
                ShowInitError(ex);
            }
        }

        // Apart from InitializeDatabase, so the database runs where the desktop runtime is absent
        // (the tests) until an error has to be shown.
        private static void ShowInitError(Exception ex)
            => System.Windows.MessageBox.Show($"Device DB init error: {ex.Message}");

        public static void OnDevicesChanged(params string[] ips)
        {
            // normalize, dedupe, remove empties
            var changed = ips?
                .Where(ip => !string.IsNullOrWhiteSpace(ip))
                .Select(ip => ip.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // No event for an empty change, so listeners never see an empty list.
            if (changed == null || changed.Count == 0) return;

            // Broadcast to whoever is listening
            DevicesChanged?.Invoke(null, new DevicesChangedEventArgs(changed));
        }


        private static void EnsureColumnExists(SqliteConnection connection, string table, string column, string type)
        {
            try
            {
                var exists = false;

                // PRAGMA doesn't support parameters, so we manually build the query.
                using (var check = connection.CreateCommand())
                {
                    // The table name is put straight into the SQL text, so callers must pass a
                    // table name and not user input.
                    check.CommandText = $"PRAGMA table_info({table});";

                    using var reader = check.ExecuteReader();
                    while (reader.Read())
                    {
                        string name = reader["name"]?.ToString() ?? "";
                        if (string.Equals(name, column, StringComparison.OrdinalIgnoreCase))
                        {
                            exists = true;
                            break;
                        }
                    }
                }

                if (!exists)
                {
                    using var alter = connection.CreateCommand();
                    // SQLite adds the new column to existing rows as NULL, since no default is
                    // given.
                    alter.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {type};";
                    alter.ExecuteNonQuery();
                }
            }
            catch (Exception)
            {
             
            }
        }
        /// <summary>
        /// Try to get saved username/password for a device by its IP from the local SQLite cache.
        /// Returns true if a record was found (even if one of the fields is empty).
        /// </summary>
        public static bool TryGet(string ipOrEndpoint, out string username, out string password)
        {
            // The out values are set first so every return path leaves them defined, empty unless
            // a row supplied them.
            username = string.Empty;
            password = string.Empty;

            // Returns false for a null or blank key without opening the database.
            if (string.IsNullOrWhiteSpace(ipOrEndpoint))
                return false;

            try
            {
                string ip = ipOrEndpoint.Trim();

                using var conn = new SqliteConnection(ConnectionString);
                conn.Open();

                // NOTE: columns UserName and Password are nullable in DiscoveredDevices
                const string sql =
                    "SELECT UserName, Password " +
                    "FROM DiscoveredDevices " +
                    "WHERE Ip = @Ip COLLATE NOCASE " +
                    "LIMIT 1;";

                using var cmd = conn.CreateCommand();
                cmd.CommandText = sql;
                // The value goes in as a parameter, so quotes in the key cannot change the SQL.
                cmd.Parameters.AddWithValue("@Ip", ip);

                using var reader = cmd.ExecuteReader();
                if (reader.Read())
                {
                    // Defensive reading — columns may be NULL
                    username = reader["UserName"]?.ToString() ?? string.Empty;
                    password = reader["Password"]?.ToString() ?? string.Empty;

                    // We found a row — return true even if one of them is empty,
                    // caller can decide what to do if password is blank.
                    return !string.IsNullOrWhiteSpace(username) || !string.IsNullOrWhiteSpace(password);
                }
            }
            catch (Exception)
            {

            }

            // Reached when no row matches or when opening or querying throws.
            return false;
        }

        /// <summary>
        /// Reads the flag from the first registration with AutoLogin = 1. A missing row, NULL, any
        /// value other than "1" or any exception all give false.
        /// </summary>
        public static bool GetSkip64TileWarning()
        {
            try
            {
                using var conn = new SqliteConnection(ConnectionString);
                conn.Open();

                using var cmd = conn.CreateCommand();
                cmd.CommandText = @"
            SELECT Alter64Warning 
            FROM Registration 
            WHERE AutoLogin = 1 
            LIMIT 1;";

                var result = cmd.ExecuteScalar(); // returns null if no row
                // ToString on a NULL column gives no "1", so only a stored "1" counts as set.
                return result?.ToString() == "1";
            }
            catch (Exception)
            {
                return false; // default false
            }
        }



        /// <summary>
        /// Writes "1" or "0" on every registration row with AutoLogin = 1; with no such row nothing
        /// changes and no error is raised. Exceptions are swallowed.
        /// </summary>
        public static void SetSkip64TileWarning(bool skip)
        {
            try
            {
                using var conn = new SqliteConnection(ConnectionString);
                conn.Open();

                using var cmd = conn.CreateCommand();
                cmd.CommandText = @"
            UPDATE Registration 
            SET Alter64Warning = @Value 
            WHERE AutoLogin = 1;";

                // Stored as text so it matches the string check in GetSkip64TileWarning.
                cmd.Parameters.AddWithValue("@Value", skip ? "1" : "0");
                cmd.ExecuteNonQuery();
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Returns the number of rows inserted, 1 on success. Email is NOT NULL UNIQUE, so a null
        /// or already-stored email makes ExecuteNonQuery throw a SqliteException, which this method
        /// does not catch.
        /// </summary>
        public static int InsertRegistration(RegistrationRow reg)
        {
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();

            const string sql = @"
INSERT INTO Registration
(Username, Email, Password, Security, AutoLogin, Remarks, PasswordChangedAt)
VALUES
(@Username, @Email, @Password, @Security, @AutoLogin, @Remarks, @PasswordChangedAt);";

            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@Username", (object?)reg.Username ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Email", (object?)reg.Email ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Password", (object?)reg.Password ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Security", (object?)reg.Security ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@AutoLogin", reg.AutoLogin ? 1 : 0);
            cmd.Parameters.AddWithValue("@Remarks", (object?)reg.Remarks ?? DBNull.Value);
            // The round-trip "o" format keeps UTC and full precision, e.g.
            // 2024-01-01T08:00:00.0000000Z, and marks the start of the password's age.
            cmd.Parameters.AddWithValue("@PasswordChangedAt", DateTime.UtcNow.ToString("o"));

            return cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Sets the flag on one row by Id; an unknown Id updates nothing and raises no error. Other
        /// rows keep their flags.
        /// </summary>
        public static void UpdateRegistrationAutoLogin(long id, bool autoLogin)
        {
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();

            const string sql = @"
UPDATE Registration
SET AutoLogin = @AutoLogin
WHERE Id = @Id;";

            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@Id", id);
            cmd.Parameters.AddWithValue("@AutoLogin", autoLogin ? 1 : 0);

            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Microsoft.Data.Sqlite returns COUNT(*) as a long; the pattern narrows it to int and
        /// falls back to 0 for any other result.
        /// </summary>
        public static int GetRegistrationCount()
        {
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();

            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM Registration;";

            var result = cmd.ExecuteScalar();
            return (result is long count) ? (int)count : 0;
        }

        /// <summary>
        /// Returns every registration, newest Id first. Unlike the single-row readers it also loads
        /// the display and playback settings, and none of the lock or history fields.
        /// </summary>
        public static List<RegistrationRow> GetAllRegistrations()
        {
            var list = new List<RegistrationRow>();

            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();

            const string sql = @"SELECT Id, Username, Email, Password, Security, Remarks, AutoLogin, 
               SysShowallchannel, PlayBacksystemPath, VideoFileFormat
               FROM Registration
               ORDER BY Id DESC;";

            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // The `as string` casts turn DBNull into null. AutoLogin is NOT NULL with default
                // 0, so Convert.ToBoolean gets a number, 0 for false and anything else for true. A
                // NULL VideoFileFormat becomes ".avi", the same default UpdateChannelShow uses.
                list.Add(new RegistrationRow
                {
                    Id = reader.GetInt64(0),
                    Username = reader["Username"] as string,
                    Email = reader["Email"] as string,
                    Password = reader["Password"] as string,
                    Security = reader["Security"] as string,
                    Remarks = reader["Remarks"] as string,
                    SysShowallchannel = reader["SysShowallchannel"] as string,
                    AutoLogin = Convert.ToBoolean(reader["AutoLogin"]),
                    PlayBacksystemPath = reader["PlayBacksystemPath"] as string,
                    VideoFileFormat = reader["VideoFileFormat"] as string ?? ".avi"
                });
            }

            return list;
        }

        /// <summary>
        /// Returns null when no row has the Id. Only identity, credential and remark fields are
        /// read; AutoLogin, lock counters and settings are not, so they keep RegistrationRow's
        /// defaults.
        /// </summary>
        public static RegistrationRow? GetRegistrationById(long id)
        {
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();

            const string sql = @"SELECT Id, Username, Email, Password, Security, Remarks
                   FROM Registration
                   WHERE Id = @Id;";

            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@Id", id);

            using var reader = cmd.ExecuteReader();
            if (!reader.Read()) return null;

            return new RegistrationRow
            {
                Id = reader.GetInt64(0),
                Username = reader["Username"] as string,
                Email = reader["Email"] as string,
                Password = reader["Password"] as string,
                Security = reader["Security"] as string,
                Remarks = reader["Remarks"] as string
            };
        }
        /// <summary>
        /// The query has no ORDER BY, so when several rows have AutoLogin = 1 the one returned is
        /// whichever SQLite yields first.
        /// </summary>
        public static RegistrationRow? GetAutoLoginUser()
        {
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();

            const string sql = @"
SELECT Id, Username, Email, Password, Security, AutoLogin, Remarks
FROM Registration
WHERE AutoLogin = 1
LIMIT 1;";

            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;

            using var reader = cmd.ExecuteReader();
            if (!reader.Read()) return null;

            // SQLite integers come back as long, so the pattern gives true for any non-zero value
            // and false for NULL.
            var user = new RegistrationRow
            {
                Id = reader.GetInt64(0),
                Username = reader["Username"] as string,
                Email = reader["Email"] as string,
                Password = reader["Password"] as string,
                Security = reader["Security"] as string,
                AutoLogin = reader["AutoLogin"] is long v && v != 0,
                Remarks = reader["Remarks"] as string
            };

            return user;
        }

        /// <summary>
        /// Overwrites the five fields of the row with reg.Id and returns the number of rows
        /// changed, 0 for an unknown Id. AutoLogin, lock counters, PasswordChangedAt and the
        /// history columns are left as they are. A null Email breaks NOT NULL and throws.
        /// </summary>
        public static int UpdateRegistration(RegistrationRow reg)
        {
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();

            const string sql = @"
    UPDATE Registration
    SET Username = @Username,
        Email    = @Email,
        Password = @Password,
        Security = @Security,
        Remarks  = @Remarks
    WHERE Id = @Id;";

            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@Id", reg.Id);
            cmd.Parameters.AddWithValue("@Username", (object?)reg.Username ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Email", (object?)reg.Email ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Password", (object?)reg.Password ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Security", (object?)reg.Security ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Remarks", (object?)reg.Remarks ?? DBNull.Value);

            return cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns 1 when the row was removed and 0 when no row had that Id.
        /// </summary>
        public static int DeleteRegistration(long id)
        {
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();

            const string sql = "DELETE FROM Registration WHERE Id = @Id;";

            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@Id", id);

            return cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Finds one account by email or user name, returning null for a blank login or no match.
        /// It also loads the lockout counters and dates that UpdateRegistrationLock writes.
        /// </summary>
        public static RegistrationRow? FindUserByLogin(string login)
        {
           
            if (string.IsNullOrWhiteSpace(login))
                return null;

            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();

            // The same parameter is compared to both columns with SQLite's default binary
            // collation, so the match is exact and case-sensitive. If one row's email equals
            // another row's user name, LIMIT 1 returns just one of them.
            const string sql = @"
SELECT Id, Username, Email, Password, Security, AutoLogin, Remarks,InvalidAttempts,LockCount,LockDatetime,PasswordChangedAt
FROM Registration
WHERE Email = @Login OR Username = @Login
LIMIT 1;";

            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            // The login is passed as entered; it is not trimmed here.
            cmd.Parameters.AddWithValue("@Login", login);

            using var reader = cmd.ExecuteReader();
            if (!reader.Read())
                return null;

            // InvalidAttempts and LockCount start at 0 through their column defaults, and
            // Convert.ToInt32 narrows the stored long.
            var user = new RegistrationRow
            {
                Id = reader.GetInt64(0),
                Username = reader["Username"] as string,
                Email = reader["Email"] as string,
                Password = reader["Password"] as string,
                Security = reader["Security"] as string,
                AutoLogin = reader["AutoLogin"] is long v && v != 0,
                Remarks = reader["Remarks"] as string,
                InvalidAttempts = Convert.ToInt32(reader["InvalidAttempts"]),
                LockCount = Convert.ToInt32(reader["LockCount"]),
                PasswordChangedAt = reader["PasswordChangedAt"] as string,
                LockDatetime = reader["LockDatetime"] as string
            };

            return user;
        }

        /// <summary>
        /// Upserts one LoginSettings row per email, the table's primary key. A first call inserts;
        /// later calls replace AutoLogin and LastLoginUtc. This table is separate from the
        /// AutoLogin column in Registration.
        /// </summary>
        public static void SetAutoLogin(string email, bool autoLogin)
        {
            if (string.IsNullOrWhiteSpace(email)) return;

            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();

            // excluded refers to the values of the row that failed to insert, so the update takes
            // the new flag and timestamp.
            const string sql = @"
INSERT INTO LoginSettings (Email, AutoLogin, LastLoginUtc)
VALUES (@Email, @AutoLogin, @LastLoginUtc)
ON CONFLICT(Email) DO UPDATE SET
    AutoLogin = excluded.AutoLogin,
    LastLoginUtc = excluded.LastLoginUtc;";

            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@Email", email);
            cmd.Parameters.AddWithValue("@AutoLogin", autoLogin ? 1 : 0);
            cmd.Parameters.AddWithValue("@LastLoginUtc", DateTime.UtcNow.ToString("o"));

            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Writes the three lockout fields exactly as given. The caller computes them, and a null
        /// lockDatetime stores NULL. An unknown Id changes nothing.
        /// </summary>
        public static void UpdateRegistrationLock(long userId, string? lockDatetime, int lockCount, int invalidAttempts)
        {
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();

            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
            UPDATE Registration
            SET LockDatetime = @lockDatetime,
                LockCount = @lockCount,
                InvalidAttempts = @invalidAttempts
            WHERE Id = @id";

            cmd.Parameters.AddWithValue("@lockDatetime", (object?)lockDatetime ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@lockCount", lockCount);
            cmd.Parameters.AddWithValue("@invalidAttempts", invalidAttempts);
            cmd.Parameters.AddWithValue("@id", userId);

            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Rejects a new value that matches any of the newest HistoryCount stored values (current
        /// password first, then Password_old_1 onward). Otherwise it saves it and shifts the old
        /// current value to the head of the history. The read and the update run in one transaction
        /// on one connection. The return holds a flag and a message for the user.
        /// </summary>
        public static (bool Ok, string Error) ChangePasswordWithPolicy(long userId, string newPasswordHash)
        {
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();

            // Disposing the transaction without Commit, as on both early returns, rolls it back,
            // so a rejected change writes nothing.
            using var tx = conn.BeginTransaction();

            using var select = conn.CreateCommand();
            select.Transaction = tx;
            select.CommandText = @"
SELECT Id, Password, Security, PasswordChangedAt,
       Password_old_1, Password_old_2, Password_old_3, Password_old_4, Password_old_5, Password_old_6,
       Password_old_7, Password_old_8, Password_old_9, Password_old_10, Password_old_11, Password_old_12,
       Password_old_13, Password_old_14, Password_old_15, Password_old_16, Password_old_17, Password_old_18,
       Password_old_19, Password_old_20, Password_old_21, Password_old_22, Password_old_23, Password_old_24
FROM Registration
WHERE Id = @Id
LIMIT 1;";
            select.Parameters.AddWithValue("@Id", userId);

            // The reader stays open until the method ends; both ReadHistoryColumns calls read the
            // same current row.
            using var r = select.ExecuteReader();
            if (!r.Read())
                return (false, "User not found.");

            string? current = r["Password"] as string;
            // HistoryCount from this policy sets both how far back reuse is checked and how many
            // old values are kept.
            var policy = SecurityPolicy.Get(r["Security"] as string);

            // Build combined history list: current + old_1..old_24 (non-null/non-empty)
            var combined = new List<string>();
            // The current value is checked too, so setting the same password again counts as
            // reuse.
            if (!string.IsNullOrWhiteSpace(current)) combined.Add(current!);

            // History columns come in order old_1 to old_24 with blanks skipped, so a gap such as
            // an empty old_2 does not stop later values from being checked.
            combined.AddRange(ReadHistoryColumns(r));

            // remove empties + maintain order
            combined = combined.Where(x => !string.IsNullOrWhiteSpace(x)).ToList();

            // policy: check last HistoryCount
            var check = combined.Take(policy.HistoryCount).ToList();

            // Comparison is ordinal and case-sensitive. Example with HistoryCount 3, current C,
            // old_1 A, old_2 B, old_3 X: the list checked is C, A, B, so "A" is refused but "X" is
            // allowed. A HistoryCount of zero or less takes nothing and refuses nothing.
            if (check.Any(h => string.Equals(h, newPasswordHash, StringComparison.Ordinal)))
                return (false, $"You cannot reuse last {policy.HistoryCount} passwords.");

            // Create new history list: [current] + [old_1..3...], newest first, trimmed to HistoryCount
            var newHistory = new List<string>();
            // The new history starts from the value being replaced, so it becomes Password_old_1.
            if (!string.IsNullOrWhiteSpace(current)) newHistory.Add(current!);

            foreach (var h in ReadHistoryColumns(r))
                newHistory.Add(h);

            // Continuing the example, the new history is C, A, B. X falls out because only three
            // are kept, and Password_old_4 and higher become NULL.
            newHistory = newHistory
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Take(policy.HistoryCount)
                .ToList();

            // Update Password + PasswordChangedAt + fill Password_old_1..N, null the rest
            using var update = conn.CreateCommand();
            update.Transaction = tx;

            var sb = new StringBuilder();
            sb.AppendLine("UPDATE Registration SET");
            sb.AppendLine("  Password = @NewPassword,");
            sb.AppendLine("  PasswordChangedAt = @ChangedAt,");

            // All 24 columns are named in the statement and start as NULL, so every slot beyond
            // the kept history is cleared in the same UPDATE.
            for (int i = 1; i <= 24; i++)
            {
                var col = $"Password_old_{i}";
                sb.Append($"  {col} = @H{i}");
                sb.AppendLine(i == 24 ? "" : ",");
                update.Parameters.AddWithValue($"@H{i}", DBNull.Value);
            }

            sb.AppendLine("WHERE Id = @Id;");

            update.CommandText = sb.ToString();
            update.Parameters.AddWithValue("@NewPassword", newPasswordHash);
            update.Parameters.AddWithValue("@ChangedAt", DateTime.UtcNow.ToString("o"));
            update.Parameters.AddWithValue("@Id", userId);

            // A HistoryCount above 24 stops at 24 because the loop only reaches 24 columns.
            for (int i = 1; i <= 24; i++)
            {
                // Slot i gets entry i - 1 of the new history, newest first; with fewer entries
                // than HistoryCount the remaining slots stay NULL.
                if (i <= policy.HistoryCount && (i - 1) < newHistory.Count)
                    update.Parameters[$"@H{i}"].Value = newHistory[i - 1];
                else
                    update.Parameters[$"@H{i}"].Value = DBNull.Value;
            }

            // The update runs while the select's reader is still open on the same connection and
            // transaction.
            update.ExecuteNonQuery();
            tx.Commit();

            return (true, "Password updated successfully.");
        }

        /// <summary>
        /// Reads Password_old_1 to Password_old_24 from the reader's current row in column order
        /// and keeps only the non-blank ones. The reader must already be on a row that selects all
        /// 24 columns, as the select in ChangePasswordWithPolicy does.
        /// </summary>
        private static List<string> ReadHistoryColumns(SqliteDataReader reader)
        {
            var list = new List<string>();
            for (int i = 1; i <= 24; i++)
            {
                var col = $"Password_old_{i}";
                var val = reader[col] as string;
                if (!string.IsNullOrWhiteSpace(val))
                    list.Add(val);
            }
            return list;
        }
        /// <summary>
        /// Looks up the stored live link for a device by serial or IP and returns (null, null) when
        /// no row matches. A blank link becomes null; a missing or unparseable time stays null.
        /// </summary>
        public static (string? Link, DateTime? LinkTimeUtc) GetIpLiveLink(string ipOrSerial)
        {
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();

            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
SELECT IPsLiveLink, IPsLiveLinkTimeUtc
FROM DiscoveredDevices
WHERE Serial = @key OR Ip = @key
LIMIT 1;
";
            // A null key becomes "", which matches only rows whose Serial or Ip is the empty
            // string.
            cmd.Parameters.AddWithValue("@key", ipOrSerial ?? "");

            using var reader = cmd.ExecuteReader();
            if (!reader.Read())
                return (null, null);

            // ToString on a DBNull column gives an empty string, which is turned into null below.
            var link = reader["IPsLiveLink"]?.ToString();
            var timeStr = reader["IPsLiveLinkTimeUtc"]?.ToString();

            DateTime? linkTimeUtc = null;

            if (!string.IsNullOrWhiteSpace(timeStr) &&
                DateTime.TryParse(timeStr, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsedTime))
            {
                // RoundtripKind keeps a stored UTC time in UTC; SpecifyKind labels a time stored
                // without a zone as UTC and keeps its clock value.
                linkTimeUtc = DateTime.SpecifyKind(parsedTime, DateTimeKind.Utc);
            }

            // Lets callers test only for null instead of null or blank.
            if (string.IsNullOrWhiteSpace(link))
                link = null;

            return (link, linkTimeUtc);
        }
        /// <summary>
        /// A link counts as valid until ttlHours after its time, minus a safety margin. Example:
        /// time 10:00 UTC with the defaults 24 and 5 gives 09:55 UTC the next day; at that moment
        /// or later the result is false. A missing time is never valid.
        /// </summary>
        public static bool IsIpsLiveLinkValid(DateTime? linkTimeUtc, int ttlHours = 24, int safetyMinutes = 5)
        {
            if (!linkTimeUtc.HasValue)
                return false;

            
            // The margin keeps a link from being used just before it expires.
            var final = linkTimeUtc.Value.AddHours(ttlHours).AddMinutes(-safetyMinutes);
            return DateTime.UtcNow < final;
        }

        /// <summary>
        /// Sets the link and time on every row whose Serial or Ip equals the key; with no match
        /// nothing is written and nothing is thrown.
        /// </summary>
        public static void UpdateIpLiveLink(string ipOrSerial, string liveLink, DateTime linkTimeUtc)
        {
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();

            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
UPDATE DiscoveredDevices
SET IPsLiveLink        = @link,
    IPsLiveLinkTimeUtc = @time
WHERE Serial = @key OR Ip = @key;
";
            cmd.Parameters.AddWithValue("@link", liveLink ?? "");
            // Stored in round-trip "o" form, which GetIpLiveLink parses back with RoundtripKind. A
            // Utc-kind value keeps its "Z" suffix.
            cmd.Parameters.AddWithValue("@time", linkTimeUtc.ToString("o"));
            cmd.Parameters.AddWithValue("@key", ipOrSerial ?? "");

            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Saves the show-all-channels flag, the playback folder and the video format. The Id is
        /// fixed at 1, so only the registration row with Id 1 changes, and with no such row nothing
        /// is saved.
        /// </summary>
        public static void UpdateChannelShow(string showAllChannels, string syspath,string videoFormat=".avi")
        {
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();

            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
                UPDATE Registration
                SET SysShowallchannel = @SysShowallchannel ,PlayBacksystemPath = @PlayBacksystemPath ,VideoFileFormat = @VideoFileFormat
        WHERE Id = @Id;";
            // The row is fixed here; a setting made while another account is signed in still lands
            // on Id 1.
            cmd.Parameters.AddWithValue("@Id", 1);
            cmd.Parameters.AddWithValue("@SysShowallchannel", showAllChannels);
            cmd.Parameters.AddWithValue("@PlayBacksystemPath", syspath);
            cmd.Parameters.AddWithValue("@VideoFileFormat", videoFormat);

            cmd.ExecuteNonQuery();
        }

        #region RTSP Configuration NDVR PARAMETERS
        /// <summary>
        /// Adds one saved layout of four screen values with a UTC timestamp. Returns true when a
        /// row was inserted and false on any exception. Null screens are stored as NULL.
        /// </summary>
        public static bool InsertRtspConfig(RtspScreenConfig config)
        {
            try
            {
                using var conn = new SqliteConnection(ConnectionString);
                conn.Open();

                using var cmd = conn.CreateCommand();
                cmd.CommandText = @"
INSERT INTO RtspScreenConfig (Screen1, Screen2, Screen3, Screen4, SavedAt)
VALUES (@Screen1, @Screen2, @Screen3, @Screen4, @SavedAt);";

                cmd.Parameters.AddWithValue("@Screen1", (object?)config.Screen1 ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@Screen2", (object?)config.Screen2 ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@Screen3", (object?)config.Screen3 ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@Screen4", (object?)config.Screen4 ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@SavedAt", DateTime.UtcNow.ToString("o"));

                // An INSERT with VALUES inserts exactly one row when it succeeds, so this is true
                // unless it threw.
                return cmd.ExecuteNonQuery() > 0;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns all saved layouts, newest Id first. On an exception the catch returns whatever
        /// rows were read before it, possibly none, instead of throwing.
        /// </summary>
        public static List<RtspScreenConfig> GetAllRtspConfigs()
        {
            var list = new List<RtspScreenConfig>();
            try
            {
                using var conn = new SqliteConnection(ConnectionString);
                conn.Open();

                using var cmd = conn.CreateCommand();
                cmd.CommandText = @"
SELECT Id, Screen1, Screen2, Screen3, Screen4, SavedAt
FROM RtspScreenConfig
ORDER BY Id DESC;";

                using var reader = cmd.ExecuteReader();
                // NULL screen or time columns become null properties through the `as string`
                // casts.
                while (reader.Read())
                {
                    list.Add(new RtspScreenConfig
                    {
                        Id = reader.GetInt64(0),
                        Screen1 = reader["Screen1"] as string,
                        Screen2 = reader["Screen2"] as string,
                        Screen3 = reader["Screen3"] as string,
                        Screen4 = reader["Screen4"] as string,
                        SavedAt = reader["SavedAt"] as string
                    });
                }
            }
            catch (Exception ex)
            {
            }
            return list;
        }

        /// <summary>
        /// True only when a row with that Id was removed; an unknown Id or an exception gives
        /// false.
        /// </summary>
        public static bool DeleteRtspConfig(long id)
        {
            try
            {
                using var conn = new SqliteConnection(ConnectionString);
                conn.Open();

                using var cmd = conn.CreateCommand();
                cmd.CommandText = "DELETE FROM RtspScreenConfig WHERE Id = @Id;";
                cmd.Parameters.AddWithValue("@Id", id);

                return cmd.ExecuteNonQuery() > 0;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Clears the whole table. True whenever the statement ran, even if the table was already
        /// empty; false only on an exception.
        /// </summary>
        public static bool DeleteAllRtspConfigs()
        {
            try
            {
                using var conn = new SqliteConnection(ConnectionString);
                conn.Open();

                using var cmd = conn.CreateCommand();
                cmd.CommandText = "DELETE FROM RtspScreenConfig;";
                cmd.ExecuteNonQuery();
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        #endregion
    }
}
