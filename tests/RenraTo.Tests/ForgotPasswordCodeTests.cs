using RenraTo.Services;
using Xunit;

namespace RenraTo.Tests
{
    public class ForgotPasswordCodeTests
    {
        [Fact]
        public void GeneratePasswordV3_IsTheSameAllDayAndChangesWithTheDate()
        {
            // Only the date counts, not the time of day. 16 is the requested length.
            var morning = DeviceManagertosetXCloud.GeneratePasswordV3(new DateTime(2026, 12, 14, 8, 0, 0), 16);
            var evening = DeviceManagertosetXCloud.GeneratePasswordV3(new DateTime(2026, 12, 14, 23, 59, 0), 16);
            var nextDay = DeviceManagertosetXCloud.GeneratePasswordV3(new DateTime(2026, 12, 15), 16);

            Assert.Equal(16, morning.Length);
            Assert.Equal(morning, evening);
            Assert.NotEqual(morning, nextDay);
        }
    }
}
