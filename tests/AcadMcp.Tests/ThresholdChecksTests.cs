/*
 * Fixes the boundary of ThresholdChecks at 5: 4 is below, 6 is above, and 5 is neither.
 */
using AcadRibbon;
using Xunit;

namespace AcadMcp.Tests
{
    public class ThresholdChecksTests
    {
        [Fact]
        public void TheLicenceThresholdOfFiveIsNeitherBelowNorAbove()
        {
            Assert.True(ThresholdChecks.IsBelowThreshold(4));
            Assert.False(ThresholdChecks.IsBelowThreshold(5));
            Assert.False(ThresholdChecks.IsAboveThreshold(5));
            Assert.True(ThresholdChecks.IsAboveThreshold(6));
        }
    }
}
