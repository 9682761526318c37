using System.Globalization;
using Microsoft.Data.Sqlite;
using RenraTo.Models;
using RenraTo.Services;
using Xunit;

namespace RenraTo.Tests
{
    public class DeviceDbServiceTests
    {
        [Fact]
        public void InsertRegistration_AccountIsFoundAgainByEmailAndUserName()
        {
            NewAccount("Layer1");
            // An 8-hex-digit random suffix keeps names unique in the database shared by the run.
            var name = "user" + Guid.NewGuid().ToString("N")[..8];
            DeviceDbService.InsertRegistration(new RegistrationRow
            {
                Username = name,
                Email = name + "@example.test",
                Password = "hash",
                Security = "Layer1",
                Remarks = "machine-1"
            });

            var byEmail = DeviceDbService.FindUserByLogin(name + "@example.test");
            var byName = DeviceDbService.FindUserByLogin(name);

            Assert.NotNull(byEmail);
            Assert.Equal(name, byEmail!.Username);
            Assert.Equal("hash", byEmail.Password);
            Assert.Equal("machine-1", byEmail.Remarks);
            // FindUserByLogin matches either the email or the user name and finds the same row.
            Assert.Equal(byEmail.Id, byName!.Id);
            // The bug report reads the account by its Id, not the first one registered.
            Assert.Equal(name, DeviceDbService.GetRegistrationById(byEmail.Id)!.Username);
        }

        [Fact]
        public void SetAutoLogin_StoresAndUpdatesTheChoiceForAnEmail()
        {
            var email = NewAccount("Layer1").Email!;

            // Setting and then clearing the choice for one email must both succeed without
            // throwing.
            DeviceDbService.SetAutoLogin(email, true);
            DeviceDbService.SetAutoLogin(email, false);
        }

        [Fact]
        public void InsertRegistration_RefusesAnEmailAlreadyTakenAsAConstraintError()
        {
            // RegistrationWindow shows "email already exists" for exactly this error code.
            var taken = NewAccount("Layer1");

            var ex = Assert.Throws<SqliteException>(() => DeviceDbService.InsertRegistration(
                new RegistrationRow { Username = "other", Email = taken.Email, Password = "h1" }));
            // 19 is SQLITE_CONSTRAINT.
            Assert.Equal(19, ex.SqliteErrorCode);
        }

        // Inserts an account with a unique name (the database is shared by the whole run) and
        // returns it as the login reads it.
        private static RegistrationRow NewAccount(string security, string password = "h0")
        {
            var name = "user" + Guid.NewGuid().ToString("N")[..8];
            DeviceDbService.InsertRegistration(new RegistrationRow
            {
                Username = name, Email = name + "@example.test", Password = password, Security = security
            });
            // Read back through the login lookup, so database-filled values such as Id and
            // PasswordChangedAt are present.
            return DeviceDbService.FindUserByLogin(name)!;
        }

        [Fact]
        public void UpdateRegistrationLock_LockIsReadBackAndCleared()
        {
            var user = NewAccount("Layer1");
            // Stored and compared as the exact "o" string.
            var lockedAt = DateTime.Now.ToString("o");

            // Arguments are lock time, lock count and invalid attempts, as the asserts read them
            // back.
            DeviceDbService.UpdateRegistrationLock(user.Id, lockedAt, 1, 0);
            var locked = DeviceDbService.FindUserByLogin(user.Email)!;

            Assert.Equal(lockedAt, locked.LockDatetime);
            Assert.Equal(1, locked.LockCount);

            // A wrong password counts an attempt; a right one clears the lock time.
            DeviceDbService.UpdateRegistrationLock(user.Id, lockedAt, 1, 3);
            Assert.Equal(3, DeviceDbService.FindUserByLogin(user.Username)!.InvalidAttempts);
            // A null lock time clears the lock. LockCount stays 1 only because 1 is passed again.
            DeviceDbService.UpdateRegistrationLock(user.Id, null, 1, 0);
            var cleared = DeviceDbService.FindUserByLogin(user.Username)!;

            Assert.Null(cleared.LockDatetime);
            Assert.Equal(0, cleared.InvalidAttempts);
            Assert.Equal(1, cleared.LockCount);
        }

        /// <summary>
        /// Layer1 keeps 10 passwords, Layer2 keeps 24.
        /// </summary>
        [Theory]
        [InlineData("Layer1", 10)]
        [InlineData("Layer2", 24)]
        public void ChangePasswordWithPolicy_RefusesTheLastPasswordsOfThePolicy(string layer, int history)
        {
            var user = NewAccount(layer);
            Assert.False(string.IsNullOrEmpty(user.PasswordChangedAt));
            // The current password and the ones before it make up the last `history` passwords.
            for (int i = 1; i < history; i++)
                Assert.True(DeviceDbService.ChangePasswordWithPolicy(user.Id, "h" + i).Ok);

            Assert.False(DeviceDbService.ChangePasswordWithPolicy(user.Id, "h" + (history - 1)).Ok);
            Assert.False(DeviceDbService.ChangePasswordWithPolicy(user.Id, "h0").Ok);

            var before = DateTime.UtcNow;
            Assert.True(DeviceDbService.ChangePasswordWithPolicy(user.Id, "new").Ok);
            var changed = DeviceDbService.FindUserByLogin(user.Username)!;

            Assert.Equal("new", changed.Password);
            // RoundtripKind keeps the stored UTC kind, so the range check against UtcNow compares
            // like with like.
            var changedAt = DateTime.Parse(changed.PasswordChangedAt!, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            Assert.InRange(changedAt, before, DateTime.UtcNow);
            // h0 is now one past the last `history` passwords.
            Assert.True(DeviceDbService.ChangePasswordWithPolicy(user.Id, "h0").Ok);
        }

        [Fact]
        public void UpdateChannelShow_DownloadFolderAndFormatAreReadBack()
        {
            // UpdateChannelShow always writes the account with Id 1, the first one registered.
            if (!DeviceDbService.GetAllRegistrations().Any(r => r.Id == 1))
                NewAccount("Layer1");
            var folder = Path.Combine(TestEnvironment.DataHome, "downloads");

            DeviceDbService.UpdateChannelShow("1", folder, ".mp4");
            var reg = DeviceDbService.GetAllRegistrations().Single(r => r.Id == 1);

            Assert.Equal(folder, reg.PlayBacksystemPath);
            Assert.Equal(".mp4", reg.VideoFileFormat);
        }

        [Fact]
        public void RtspConfigs_AreListedNewestFirstAndDeleted()
        {
            var older = "rtsp://127.0.0.1/" + Guid.NewGuid().ToString("N");
            var newer = "rtsp://127.0.0.1/" + Guid.NewGuid().ToString("N");
            Assert.True(DeviceDbService.InsertRtspConfig(new RtspScreenConfig { Screen1 = older }));
            Assert.True(DeviceDbService.InsertRtspConfig(new RtspScreenConfig { Screen1 = newer, Screen3 = older }));

            var list = DeviceDbService.GetAllRtspConfigs();
            var n = list.FindIndex(c => c.Screen1 == newer);
            var o = list.FindIndex(c => c.Screen1 == older);

            // The newer config must come before the older one. An unset Screen2 reads back as
            // null, not "".
            Assert.InRange(n, 0, o - 1);
            Assert.Null(list[n].Screen2);
            Assert.Equal(older, list[n].Screen3);
            Assert.True(DeviceDbService.DeleteRtspConfig(list[n].Id));
            Assert.DoesNotContain(DeviceDbService.GetAllRtspConfigs(), c => c.Screen1 == newer);
            // A second delete gives false, since it reports whether a row was removed.
            Assert.False(DeviceDbService.DeleteRtspConfig(list[n].Id));
        }

        [Fact]
        public void Database_IsNotReadableAsPlainSqlite()
        {
            NewAccount("Layer1");
            var path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenraTo", "RenraTo.db");

            var header = new byte[16];
            // ReadWrite sharing lets the file be read while the service may hold it open.
            using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                file.ReadExactly(header);

            // A plain SQLite file starts with exactly these 16 bytes.
            Assert.NotEqual("SQLite format 3\0"u8.ToArray(), header);
            using var plain = new SqliteConnection($"Data Source={path};Mode=ReadOnly");
            // Open may succeed and the error come only at the query, so both are inside the
            // lambda.
            Assert.Throws<SqliteException>(() =>
            {
                plain.Open();
                using var cmd = plain.CreateCommand();
                cmd.CommandText = "SELECT COUNT(*) FROM Registration;";
                cmd.ExecuteScalar();
            });
        }
    }
}
