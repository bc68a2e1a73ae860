/*
 * Runs the retention engine with its standard digester over in-memory daily restore points and
 * checks which points it marks to keep. The engine sets Retain and ToPatchAgainst on the point
 * objects in place. Each test therefore reads its results back from the same list it passed in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Indexing;
using Garmevan.StoragePlatform.StorageServer.Retention;
using Garmevan.StoragePlatform.StorageServer.Retention.Digesters;
using Xunit;

namespace Garmevan.StoragePlatform.StorageServer.Tests
{
    public class RetentionTests
    {
        /// <summary>
        /// A restore point stub whose dates are read in UTC unless IanaTimeZoneId is changed; the
        /// engine writes the settable flags.
        /// </summary>
        private class Point : IRestorePoint
        {
            public string IanaTimeZoneId { get; set; } = "UTC";
            public DateTime Date { get; set; }
            public bool IsRollup { get; set; }
            public DateTime? PatchedAgainst { get; set; }
            public bool Retain { get; set; }
            public DateTime? ToPatchAgainst { get; set; }
            public bool ToHsm { get; set; }
        }

        /// <summary>
        /// Makes one point per day at 22:00 from first onward; for example, Daily(1 January, 3)
        /// gives 1, 2 and 3 January at 22:00.
        /// </summary>
        private static List<Point> Daily(DateTime first, int days) =>
            Enumerable.Range(0, days).Select(i => new Point { Date = first.AddDays(i).AddHours(22) }).ToList();

        private static List<Point> Run(RetentionCriteria criteria, List<Point> points)
        {
            // Process is asynchronous, and Wait blocks until it has marked the points; the
            // returned list holds those same objects.
            new RetentionEngine(criteria, new StandardDigester(criteria)).Process(points.Cast<IRestorePoint>().ToList()).Wait();
            return points;
        }

        [Fact]
        public void BackupsPastThePolicyAreDroppedAndTheOthersStay()
        {
            // 90 daily backups; keep the last 7 days and one backup (the first Sunday) of each of 2 months.
            var points = Daily(new DateTime(2024, 1, 1), 90);
            var criteria = new RetentionCriteria
            {
                IanaTimeZoneId = "UTC",
                DailyBackupCount = 7,
                MonthlyBackupCount = 2,
                MonthlyBackupMode = MonthlyBackupModeEnum.Rank,
                MonthlyBackupRank = MonthlyBackupRank.First,
                MonthlyBackupRankDayOfWeek = DayOfWeek.Sunday
            };

            Run(criteria, points);

            var kept = points.Where(p => p.Retain).Select(p => p.Date.Date).ToList();
            // Day 0 is 1 January, so days 83 to 89 are 24 to 30 March of the leap year 2024. The
            // first Sundays of February and March are 4 February (day 34) and 3 March (day 62).
            var expected = Enumerable.Range(83, 7).Select(i => new DateTime(2024, 1, 1).AddDays(i))
                .Concat(new[] { new DateTime(2024, 2, 4), new DateTime(2024, 3, 3) })
                .OrderBy(d => d).ToList();
            Assert.Equal(expected, kept);
            // Each kept point after the first is patched against the kept point before it.
            var keptPoints = points.Where(p => p.Retain).ToList();
            // Kept points stay in date order, so keptPoints[0] is the 4 February point. It has
            // nothing before it to patch against, and the 3 March point patches against it.
            Assert.Null(keptPoints[0].ToPatchAgainst);
            Assert.Equal(keptPoints[0].Date, keptPoints[1].ToPatchAgainst);
        }

        [Fact]
        public void DaysAreCountedInThePolicyTimeZone()
        {
            // 22:00 UTC is the next day in Tokyo, so "the last day" holds only the newest point.
            var points = Daily(new DateTime(2024, 5, 1), 3);
            Run(new RetentionCriteria { IanaTimeZoneId = "Asia/Tokyo", AllBackupsDayCount = 1 }, points);
            // At 22:00 UTC the three points fall on 2, 3 and 4 May in Tokyo (UTC+9), each on its
            // own day there, and a one-day window keeps only the newest.
            Assert.Equal(new[] { false, false, true }, points.Select(p => p.Retain));
        }

        [Fact]
        public void WithoutAnyRuleEveryBackupStays()
        {
            var points = Daily(new DateTime(2024, 5, 1), 5);
            Run(new RetentionCriteria { IanaTimeZoneId = "UTC" }, points);
            // No count is set, so the criteria hold no rule that could drop a point.
            Assert.All(points, p => Assert.True(p.Retain));
        }

        [Fact]
        public void DayOfMonthModePicksTheFirstBackupOnOrAfterThatDay()
        {
            // Dropping the 15th of each month leaves 1 January to 29 February without any 15th, so
            // the first point on or after the 15th is the 16th.
            var points = Daily(new DateTime(2024, 1, 1), 60).Where(p => p.Date.Day != 15).ToList();
            Run(new RetentionCriteria
            {
                IanaTimeZoneId = "UTC",
                MonthlyBackupCount = 2,
                MonthlyBackupMode = MonthlyBackupModeEnum.Day,
                MonthlyBackupDayOfMonth = 15
            }, points);

            var kept = points.Where(p => p.Retain).Select(p => p.Date.Date).ToList();
            // Besides the two monthly picks, the assertion expects the newest point, 29 February,
            // to stay.
            Assert.Equal(new[] { new DateTime(2024, 1, 16), new DateTime(2024, 2, 16), new DateTime(2024, 2, 29) }, kept);
        }
    }
}
