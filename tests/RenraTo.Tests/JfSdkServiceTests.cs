using RenraTo.Models;
using RenraTo.Services;
using Xunit;

namespace RenraTo.Tests
{
    /// <summary>
    /// Searching, playing and downloading recordings through JfSdkService as the windows call it,
    /// against the recorder SDK stand-in (stubs/XCloudSDK/). One service for all, as the program keeps one.
    /// </summary>
    public class JfSdkServiceTests
    {
        private static readonly string Recorder = Environment.GetEnvironmentVariable("XCLOUD_STUB_ADDRESS") ?? "127.0.0.1";
        private static readonly string User = Environment.GetEnvironmentVariable("XCLOUD_STUB_USER") ?? "admin";
        private static readonly string Password = Environment.GetEnvironmentVariable("XCLOUD_STUB_PASSWORD") ?? "1234";
        private const long BytesPerSecond = 64 * 1024;   // the stand-in's recording bitrate
        /// <summary>
        /// One static service for all tests. Each test logs in itself, since xUnit fixes no order.
        /// </summary>
        private static readonly JfSdkService Svc = new(new NullLogger());

        [Fact]
        public void Login_IsRefusedForAWrongPassword()
        {
            Assert.ThrowsAny<Exception>(() => Svc.Login(Recorder, User, Password + "x"));
            // A refused login does not stop the next one with the right password.
            Assert.True(Svc.Login(Recorder, User, Password) >= 0);
        }

        [Fact]
        public void SearchRecordings_ThreeHourWindowGivesTheChannelsThreeHourlyFiles()
        {
            Svc.Login(Recorder, User, Password);

            // SearchResultsDialog: UI channel 3 is sent 0-based
            var segs = Svc.SearchRecordings(Recorder, new SearchRecordingsRequest
            {
                Channel = new List<int> { 2 },
                BeginTime = "2025-10-07 10:00:00",
                EndTime = "2025-10-07 12:59:59"
            }).ToList();

            // 10:00:00–12:59:59 covers three whole hours, one file each. The 0-based channel 2
            // appears as folder "003".
            Assert.Equal(3, segs.Count);
            for (int i = 0; i < 3; i++)
            {
                var hh = (10 + i).ToString("00");
                Assert.Equal(2, segs[i].Channel);
                Assert.Equal($"2025-10-07 {hh}:00:00", segs[i].BeginTime);
                Assert.Equal($"2025-10-07 {hh}:59:59", segs[i].EndTime);
                // The hex part after @ varies, so it is matched by pattern.
                Assert.Matches($@"^/idea0/2025-10-07/003/{hh}\.00\.00-{hh}\.59\.59\[R\]\[@[0-9a-f]+\]\[0\]\.h264$", segs[i].FileName);
                // 3600 × 65,536 = 235,929,600 bytes per hourly file.
                Assert.Equal(3600 * BytesPerSecond, segs[i].FileLengthBytes);
            }
        }

        [Fact]
        public void SearchRecordings_WindowWithNoRecordingGivesNothing()
        {
            Svc.Login(Recorder, User, Password);
            var day = DateTime.Now.AddDays(2).ToString("yyyy-MM-dd");

            var segs = Svc.SearchRecordings(Recorder, new SearchRecordingsRequest
            {
                Channel = new List<int> { 2 },
                BeginTime = day + " 10:00:00",
                EndTime = day + " 12:59:59"
            });

            Assert.Empty(segs);
        }

        [Fact]
        public void StartPlayback_GivesAHandleThatPauses()
        {
            Svc.Login(Recorder, User, Password);

            var pb = Svc.StartPlayback(Recorder, new PlaybackRequest
            {
                Channel = 2,
                BeginTime = "2025-10-07 10:00:00",
                EndTime = "2025-10-07 10:59:59"
            }, (IntPtr)1);

            Assert.True(pb.PlaybackHandle > 0);
            Svc.PausePlayback(pb.PlaybackHandle, true);
            Svc.StopPlayback(pb.PlaybackHandle);

            // By a found file's name: the stand-in plays that file's hour.
            var byFile = Svc.StartPlaybackByFile(Recorder, 2, 0, "/idea0/2025-10-07/003/10.00.00-10.59.59[R][@0][0].h264", (IntPtr)1);
            // 3,600,000 ms is the one hour of 10.00.00-10.59.59.
            Assert.Equal(3_600_000, Svc.GetLocalFileDurationMS(byFile.PlaybackHandle));
            Svc.StopPlayback(byFile.PlaybackHandle);
        }

        [Fact]
        public async Task StartDownloadAsync_WritesTheWindowAndProgressReaches100()
        {
            Svc.Login(Recorder, User, Password);
            // The file is written to OutputPath, whatever extension FileName has.
            var output = Path.Combine(TestEnvironment.DataHome, "downloads", "127.0.0.1-3_10_00_00.avi");

            // SearchResultsDialog: a 30 s window of channel 3
            var resp = await Svc.StartDownloadAsync(Recorder, new DownloadRequest
            {
                deviceId = Recorder,
                FileName = "127.0.0.1-3_10_00_00.h264",
                Channel = 2,
                BeginTime = "2025-10-07 10:00:00",
                EndTime = "2025-10-07 10:00:29",
                OutputPath = output
            });

            int pct = 0;
            // Polls every 100 ms for at most 10 s. A stalled download fails the assert below.
            for (var until = DateTime.UtcNow.AddSeconds(10); pct < 100 && DateTime.UtcNow < until; await Task.Delay(100))
                pct = Svc.GetDownloadProgress(resp.DownloadHandle);

            Assert.Equal(100, pct);
            // 10:00:00–10:00:29 inclusive is 30 s: 30 × 65,536 = 1,966,080 bytes.
            Assert.Equal(30 * BytesPerSecond, new FileInfo(output).Length);
        }

        [Fact]
        public void OpenFilePlay_GivesTheDurationAndTakesASeek()
        {
            var path = Path.Combine(TestEnvironment.DataHome, "local-10s.h264");
            File.WriteAllBytes(path, new byte[10 * BytesPerSecond]);

            var h = Svc.OpenFilePlay(path, IntPtr.Zero);
            // A quarter of 10,000 ms is 2,500 ms.
            Svc.SeekLocalFilePosition(h, 0.25);

            Assert.Equal(10_000, Svc.GetLocalFileDurationMS(h));
            Assert.Equal(2_500, Svc.GetLocalFilePositionMS(h));
        }

        [Fact]
        public void OpenFilePlay_RefusesAMissingFile()
        {
            var path = Path.Combine(TestEnvironment.DataHome, "no-such-file.h264");

            Assert.ThrowsAny<Exception>(() => Svc.OpenFilePlay(path, IntPtr.Zero));
        }

        /// <summary>
        /// Discards every message, so tests depend on no logger.
        /// </summary>
        private sealed class NullLogger : ILoggingService
        {
            public void LogInfo(string message) { }
            public void LogWarning(string message) { }
            public void LogError(string message, Exception? ex = null) { }
            public void LogDebug(string message) { }
            public Task LogInfoAsync(string message) => Task.CompletedTask;
            public Task LogWarningAsync(string message) => Task.CompletedTask;
            public Task LogErrorAsync(string message, Exception? ex = null) => Task.CompletedTask;
            public Task LogDebugAsync(string message) => Task.CompletedTask;
        }
    }
}
