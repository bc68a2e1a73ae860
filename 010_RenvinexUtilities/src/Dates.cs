using System;

namespace Renvinex.Utilities
{
    /// <summary>
    /// Date conversions: Unix seconds, Java milliseconds (both since 1970-01-01 UTC) and Windows file times.
    /// </summary>
    public static class Dates
    {
        public static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>The lowest Java time that <see cref="JavaToDateTime"/> can add to the epoch.</summary>
        public static readonly long MinAddDate = (long)(DateTime.MinValue - Epoch).TotalMilliseconds;

        /// <summary>The highest Java time that <see cref="JavaToDateTime"/> can add to the epoch.</summary>
        public static readonly long MaxAddDate = (long)(DateTime.MaxValue - Epoch).TotalMilliseconds;

        public static long ToUnix(this DateTime date)
        {
            return (long)Math.Floor((date.ToUniversalTime() - Epoch).TotalSeconds);
        }

        public static DateTime UnixToDateTime(this double seconds)
        {
            return Epoch.AddSeconds(seconds);
        }

        public static long ToJava(this DateTime date)
        {
            return (long)Math.Floor((date.ToUniversalTime() - Epoch).TotalMilliseconds);
        }

        public static DateTime JavaToDateTime(long milliseconds)
        {
            return Epoch.AddMilliseconds(milliseconds);
        }

        /// <summary>
        /// A Windows file time as a UTC date; a value outside the range of <see cref="DateTime"/> gives
        /// <see cref="DateTime.MinValue"/> instead of an exception.
        /// </summary>
        public static DateTime WindowsFileTimeToDateTimeSafe(this long fileTime)
        {
            if (fileTime < 0 || fileTime > DateTime.MaxValue.ToFileTimeUtc())
            {
                return DateTime.MinValue;
            }
            return DateTime.FromFileTimeUtc(fileTime);
        }

        /// <summary>True when both dates lie within one second of each other.</summary>
        public static bool NearlyEquals(DateTime a, DateTime b)
        {
            return Math.Abs((a - b).TotalSeconds) < 1;
        }

        public static DateTime EndOfDay(DateTime date)
        {
            return date.Date.AddDays(1).AddTicks(-1);
        }

        public static DateTime LastDayOfMonth(DateTime date)
        {
            return new DateTime(date.Year, date.Month, DateTime.DaysInMonth(date.Year, date.Month), date.Hour, date.Minute, date.Second, date.Millisecond, date.Kind);
        }
    }
}
