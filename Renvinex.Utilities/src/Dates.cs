using System;
using System.Collections.Generic;
using System.Linq;
using Renvinex.Utilities.Strings;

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

        /// <summary>The last day of the date's month, at midnight.</summary>
        public static DateTime LastDayOfMonth(this DateTime date)
        {
            return new DateTime(date.Year, date.Month, DateTime.DaysInMonth(date.Year, date.Month), 0, 0, 0, date.Kind);
        }

        /// <summary>The first day of the date's month, at midnight.</summary>
        public static DateTime FirstDayOfMonth(this DateTime date)
        {
            return new DateTime(date.Year, date.Month, 1, 0, 0, 0, date.Kind);
        }

        public static bool IsWeekend(this DateTime date)
        {
            return date.DayOfWeek == DayOfWeek.Saturday || date.DayOfWeek == DayOfWeek.Sunday;
        }

        public static bool IsWeekDay(this DateTime date)
        {
            return !IsWeekend(date);
        }

        /// <summary>The start of the hour after the date's hour.</summary>
        public static DateTime GetNextHourDate(DateTime date)
        {
            return new DateTime(date.Year, date.Month, date.Day, date.Hour, 0, 0, date.Kind).AddHours(1);
        }

        /// <summary>
        /// A duration as text in its two largest units, e.g. "2 hours 5 minutes", "12 seconds"; below a
        /// second in milliseconds.
        /// </summary>
        public static string TimePeriod(TimeSpan period)
        {
            string sign = period < TimeSpan.Zero ? "-" : string.Empty;
            period = period.Duration();
            if (period.TotalSeconds < 1)
            {
                return sign + ((long)period.TotalMilliseconds).QuantStr("ms", string.Empty);
            }
            var parts = new List<string>();
            AddPart(parts, (long)period.TotalDays, "day");
            AddPart(parts, period.Hours, "hour");
            AddPart(parts, period.Minutes, "minute");
            AddPart(parts, period.Seconds, "second");
            return sign + string.Join(" ", parts.Take(2));
        }

        /// <summary>An estimated duration in its largest unit, rounded: "about 3 minutes".</summary>
        public static string TimePeriodEstimate(this TimeSpan period)
        {
            period = period.Duration();
            if (period.TotalMinutes >= 1 * 60 * 24)
            {
                return "about " + ((long)Math.Round(period.TotalDays)).QuantStr("day");
            }
            if (period.TotalMinutes >= 60)
            {
                return "about " + ((long)Math.Round(period.TotalHours)).QuantStr("hour");
            }
            if (period.TotalSeconds >= 60)
            {
                return "about " + ((long)Math.Round(period.TotalMinutes)).QuantStr("minute");
            }
            return "about " + ((long)Math.Ceiling(period.TotalSeconds)).QuantStr("second");
        }

        private static void AddPart(List<string> parts, long value, string unit)
        {
            if (value != 0 || (parts.Count > 0 && parts.Count < 2))
            {
                parts.Add(value.QuantStr(unit));
            }
        }
    }

    /// <summary>
    /// <see cref="Dates.TimePeriod"/> as an extension; apart, as callers also call it by its simple
    /// name under "using static Dates", which does not reach extension methods.
    /// </summary>
    public static class DateExtensions
    {
        public static string TimePeriod(this TimeSpan period) => Dates.TimePeriod(period);
    }
}
