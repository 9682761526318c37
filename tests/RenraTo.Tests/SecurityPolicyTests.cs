using RenraTo.Models;
using Xunit;

namespace RenraTo.Tests
{
    public class SecurityPolicyTests
    {
        /// <summary>
        /// Padded lowercase " layer2 " still matches; Layer1 and null get the 100-day, 10-entry
        /// policy.
        /// </summary>
        [Theory]
        [InlineData(" layer2 ", 60, 24)]
        [InlineData("Layer1", 100, 10)]
        [InlineData(null, 100, 10)]
        public void Get_GivesLayer2PolicyOnlyForLayer2(string? layer, int maxAgeDays, int historyCount)
        {
            // The ! only silences the nullable warning, so null reaches Get.
            var policy = SecurityPolicy.Get(layer!);

            Assert.Equal(maxAgeDays, policy.MaxAgeDays);
            Assert.Equal(historyCount, policy.HistoryCount);
        }
    }
}
