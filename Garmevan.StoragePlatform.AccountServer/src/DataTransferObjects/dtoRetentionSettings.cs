/*
 * The retention policy of a backup group as plain fields. Each tier (all backups kept for a number
 * of days, daily, monthly and yearly) has an enabled flag and a count. The monthly tier also picks
 * a day of the month or a rank with a day of the week, and the yearly tier picks a month.
 */
using System;
using Garmevan.StoragePlatform.Common.Enums;

namespace Garmevan.StoragePlatform.AccountServer.DataTransferObjects
{
    /// <summary>The retention policy of a backup group.</summary>
    public class dtoRetentionSettings
    {
        public int AllBackupsDayCount { get; set; }
        public bool AllBackupsDayEnabled { get; set; }
        public int DailyBackupCount { get; set; }
        public bool DailyBackupEnabled { get; set; }
        public int MonthlyBackupCount { get; set; }
        public int? MonthlyBackupDayOfMonth { get; set; }
        public bool MonthlyBackupEnabled { get; set; }
        public MonthlyBackupModeEnum? MonthlyBackupMode { get; set; }
        public MonthlyBackupRankEnum? MonthlyBackupRank { get; set; }
        public DayOfWeek? MonthlyBackupRankDayOfWeek { get; set; }
        /// <summary>
        /// A time zone id, of the kind dtoTimeZonesGet lists.
        /// </summary>
        public string TimeZone { get; set; }
        public int YearlyBackupCount { get; set; }
        public bool YearlyBackupEnabled { get; set; }
        public MonthsOfTheYearEnum? YearlyBackupMonth { get; set; }
    }
}
