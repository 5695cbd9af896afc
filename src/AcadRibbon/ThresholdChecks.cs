/*
 * Makes strict comparisons against a fixed threshold of 5, so the value 5 is neither below nor
 * above it.
 */
namespace AcadRibbon
{
    internal static class ThresholdChecks
    {
        public const int Threshold = 5;

        public static bool IsBelowThreshold(int value) => value < Threshold;
        public static bool IsAboveThreshold(int value) => value > Threshold;
    }
}
