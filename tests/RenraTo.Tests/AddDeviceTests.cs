using RenraTo.Services;
using RenraTo.Stubs;
using Xunit;

namespace RenraTo.Tests
{
    [Collection("Recorder")]
    public class AddDeviceTests
    {
        private readonly UpgradeService _upgrade = new();

        [Fact]
        public async Task ConnectAndGetSaltAsync_GivesASaltForTheRightAccount()
        {
            var (salt, message) = await _upgrade.ConnectAndGetSaltAsync(RecorderFixture.Ip, RecorderFixture.Username, RecorderFixture.Password);

            Assert.NotEmpty(salt);
            // Success means a salt and an empty message.
            Assert.Equal("", message);
        }

        [Fact]
        public async Task ConnectAndGetSaltAsync_GivesNoSaltAndAMessageForAWrongPasswordOrNoRecorder()
        {
            var (salt, message) = await _upgrade.ConnectAndGetSaltAsync(RecorderFixture.Ip, RecorderFixture.Username, "wrong");
            Assert.Equal("", salt);
            Assert.Equal(RecorderWebApi.Refusal, message);

            // Nothing listens on this address.
            (salt, message) = await _upgrade.ConnectAndGetSaltAsync("127.0.8.81", RecorderFixture.Username, RecorderFixture.Password);
            Assert.Equal("", salt);
            // With no recorder at all, the message still names the address that was tried.
            Assert.Contains("127.0.8.81", message);
        }

        [Fact]
        public async Task PostJsonAsync_GivesNothingForAnErrorAnswer()
        {
            // The stand-in answers 404 for any other page.
            Assert.Null(await LenientHttp.PostJsonAsync($"http://{RecorderFixture.Ip}/cgi-bin/other.cgi", "{}", TimeSpan.FromSeconds(5)));
        }
    }
}
