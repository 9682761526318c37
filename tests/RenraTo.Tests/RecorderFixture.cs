using RenraTo.Stubs;
using Xunit;

namespace RenraTo.Tests
{
    /// <summary>
    /// The recorder's web API stand-in on port 80 of a loopback address, with one account and three
    /// channels, shared by the tests of adding a device and of the channel list.
    /// </summary>
    public sealed class RecorderFixture : IDisposable
    {
        public const string Ip = "127.0.8.80";
        public const string Username = "admin";
        public const string Password = "Right-pass1";
        public static readonly RecorderChannel[] Channels =
        {
            new(0, "Front door", true, false, 2048),
            new(1, "Yard", false, true, 0),
            new(2, "Garage", true, false, 1024)
        };

        private readonly RecorderWebApi _api = new(Ip, Username, Password, Channels);

        public void Dispose() => _api.Dispose();
    }

    [CollectionDefinition("Recorder")]
    public sealed class RecorderCollection : ICollectionFixture<RecorderFixture> { }
}
