using System;
using System.Collections.Generic;
using System.Linq;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Indexing;

namespace Garmevan.StoragePlatform.StorageServer.Retention.Digesters
{
    /// <summary>
    /// Picks the restore points that the standard rules keep: all of the last days, the last of each
    /// recent day, one of each recent month (by weekday rank or day of month) and the monthly one of
    /// a chosen month of each recent year. Days are counted back from the newest restore point, in
    /// the policy's time zone.
    /// </summary>
    public class StandardDigester
    {
        private readonly RetentionCriteria criteria;

        public StandardDigester(RetentionCriteria criteria)
        {
            this.criteria = criteria;
        }

        /// <summary>The kept points of the given points, which are in date order.</summary>
        public IEnumerable<IRestorePoint> Digest(IReadOnlyList<IRestorePoint> ordered)
        {
            TimeZoneInfo zone = criteria.IanaTimeZoneId == null ? TimeZoneInfo.Utc : TimeZoneInfo.FindSystemTimeZoneById(criteria.IanaTimeZoneId);
            Func<IRestorePoint, DateTime> local = point => TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(point.Date, DateTimeKind.Utc), zone);
            var kept = new HashSet<IRestorePoint>();
            DateTime newestDay = local(ordered[ordered.Count - 1]).Date;

            if (criteria.AllBackupsDayCount is int allDays)
            {
                kept.UnionWith(ordered.Where(point => local(point).Date > newestDay.AddDays(-allDays)));
            }

            if (criteria.DailyBackupCount is int days)
            {
                kept.UnionWith(ordered.GroupBy(point => local(point).Date)
                    .OrderByDescending(day => day.Key).Take(days)
                    .Select(day => day.Last()));
            }

            List<IGrouping<DateTime, IRestorePoint>> months = ordered
                .GroupBy(point => new DateTime(local(point).Year, local(point).Month, 1))
                .OrderByDescending(month => month.Key)
                .ToList();

            if (criteria.MonthlyBackupCount is int monthCount)
            {
                kept.UnionWith(months.Take(monthCount).Select(month => PickOfMonth(month.Key, month.ToList(), local)));
            }

            if (criteria.YearlyBackupCount is int years)
            {
                int yearMonth = (int)(criteria.YearlyBackupMonth ?? Enums.MonthsOfTheYear.January);
                kept.UnionWith(months.Where(month => month.Key.Month == yearMonth)
                    .Take(years)
                    .Select(month => PickOfMonth(month.Key, month.ToList(), local)));
            }

            return kept;
        }

        /// <summary>The month's restore point: the first on or after the month's chosen day, else the month's last.</summary>
        private IRestorePoint PickOfMonth(DateTime month, List<IRestorePoint> points, Func<IRestorePoint, DateTime> local)
        {
            DateTime target = criteria.MonthlyBackupMode == MonthlyBackupModeEnum.Day
                ? month.AddDays(Math.Min(criteria.MonthlyBackupDayOfMonth ?? 1, DateTime.DaysInMonth(month.Year, month.Month)) - 1)
                : RankedDay(month, criteria.MonthlyBackupRank ?? MonthlyBackupRank.First, criteria.MonthlyBackupRankDayOfWeek ?? DayOfWeek.Sunday);
            return points.FirstOrDefault(point => local(point).Date >= target) ?? points[points.Count - 1];
        }

        private static DateTime RankedDay(DateTime month, MonthlyBackupRank rank, DayOfWeek dayOfWeek)
        {
            DateTime first = month.AddDays(((int)dayOfWeek - (int)month.DayOfWeek + 7) % 7);
            if (rank != MonthlyBackupRank.Last)
            {
                return first.AddDays(7 * (int)rank);
            }

            DateTime last = first;
            while (last.AddDays(7).Month == month.Month)
            {
                last = last.AddDays(7);
            }

            return last;
        }
    }
}
