using RenraTo.Services;
using Xunit;

namespace RenraTo.Tests
{
    [Collection("Recorder")]
    public class ChannelListTests
    {
        private readonly NvrService _nvr = new();

        [Fact]
        public async Task GetDisabledChannelsAsync_AndGetDisplayNamesAsync_GiveTheRecordersChannels()
        {
            var channels = await _nvr.GetDisabledChannelsAsync(RecorderFixture.Ip, RecorderFixture.Username, RecorderFixture.Password);
            var names = await _nvr.GetDisplayNamesAsync(RecorderFixture.Ip, RecorderFixture.Username, RecorderFixture.Password);

            // Channels come back in the recorder's order, and names from a separate call in the
            // same order.
            Assert.Equal(
                RecorderFixture.Channels.Select(c => (c.Index, c.Recording, c.VideoLoss, c.BitrateKbps)),
                channels.Select(c => (c.Index, c.Recording, c.VideoLoss, c.BitrateKbps)));
            Assert.Equal(RecorderFixture.Channels.Select(c => c.Name), names);
        }

        [Fact]
        public async Task GetDisabledChannelsAsync_GivesNoChannelsForARefusedAccount()
        {
            // A refused account gives an empty list, not an exception.
            Assert.Empty(await _nvr.GetDisabledChannelsAsync(RecorderFixture.Ip, "guest", RecorderFixture.Password));
        }
    }
}
