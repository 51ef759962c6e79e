using Vintasoft.WpfTwain;

namespace MelnoTec.Scanning.ScanConnect.Twain
{
    /// <summary>
    /// Helpers for TWAIN values.
    /// </summary>
    public static class UtilityFunctions
    {
        /// <summary>
        /// Checks that a range has finite, ordered bounds and, if asked, a finite positive step.
        /// </summary>
        /// <param name="range">Range to check.</param>
        /// <param name="checkStepSize">Whether the step size is checked too.</param>
        public static bool IsSane(Range<float> range, bool checkStepSize)
        {
            if (!float.IsFinite(range.MinValue) || !float.IsFinite(range.MaxValue) ||
                range.MinValue > range.MaxValue)
                return false;
            return !checkStepSize || (float.IsFinite(range.StepSize) && range.StepSize > 0);
        }
    }
}
