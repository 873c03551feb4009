/*
 * Holds compile-time activation timing settings: poll periods for the activation timer, clock
 * watch and silent licence refresh, a maintenance grace and retry period, and an activation check
 * interval built from a unit and a count. All results are in milliseconds, and a month is counted
 * as 30 days.
 */
namespace FenroRen
{
    internal static class BuildSettings
    {
        /// <summary>
        /// The selected unit is multiplied by CheckValue; Months uses the 30-day constant.
        /// </summary>
        internal enum ActivationCheckUnit { Minutes, Hours, Days, Months }
        public const ActivationCheckUnit CheckUnit = ActivationCheckUnit.Days;
        public const long CheckValue = 60;
        private const long MillisecondsPerMinute = 60L * 1000L;
        private const long MillisecondsPerHour = 60L * MillisecondsPerMinute;
        private const long MillisecondsPerDay = 24L * MillisecondsPerHour;
        private const long MillisecondsPerMonth = 30L * MillisecondsPerDay;
        public const int ActivationServerMaintenanceGraceHours = 0;
        public const int ActivationServerMaintenanceGraceMinutes = 0;
        public const int ActivationServerMaintenanceRetryMinutes = 1;
        /// <summary>
        /// One hour is 3,600,000 ms, which fits in an int, so the cast keeps the value unchanged.
        /// </summary>
        public const int ActivationTimerPollMilliseconds = (int)MillisecondsPerHour;
        public const int ClockWatchPollMilliseconds = 30_000;
        public const int SilentLicenceRefreshPollMilliseconds = 30_000;
        /// <summary>
        /// With both parts set to 0 the grace is 0 ms; 2 hours and 30 minutes would give 9,000,000
        /// ms.
        /// </summary>
        public static long ActivationServerMaintenanceGraceMilliseconds => ((long)ActivationServerMaintenanceGraceHours * MillisecondsPerHour) + ((long)ActivationServerMaintenanceGraceMinutes * MillisecondsPerMinute);
        /// <summary>
        /// With the value 1 the retry period is 60,000 ms.
        /// </summary>
        public static long ActivationServerMaintenanceRetryMilliseconds => (long)ActivationServerMaintenanceRetryMinutes * MillisecondsPerMinute;
        public static long ActivationCheckIntervalMilliseconds
        {
            get
            {
                // With Days and 60, this gives 60 × 86,400,000 = 5,184,000,000 ms, beyond the
                // Int32 range, which is why the value is long.
                long interval = CheckValue * (CheckUnit == ActivationCheckUnit.Minutes ? MillisecondsPerMinute : CheckUnit == ActivationCheckUnit.Hours ? MillisecondsPerHour : CheckUnit == ActivationCheckUnit.Days ? MillisecondsPerDay : MillisecondsPerMonth);
                return interval;
            }
        }
    }
}
