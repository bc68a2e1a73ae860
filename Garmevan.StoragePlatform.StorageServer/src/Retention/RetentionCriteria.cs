using System;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.StorageServer.Enums;

namespace Garmevan.StoragePlatform.StorageServer.Retention
{
    /// <summary>
    /// An account's retention policy; a count left null switches its rule off. Days and months are
    /// counted in the time zone IanaTimeZoneId.
    /// </summary>
    public class RetentionCriteria
    {
        /// <summary>Every restore point of the last this many days is kept.</summary>
        public int? AllBackupsDayCount { get; set; }

        /// <summary>The last restore point of each of the last this many days with restore points is kept.</summary>
        public int? DailyBackupCount { get; set; }

        /// <summary>One restore point of each of the last this many months is kept.</summary>
        public int? MonthlyBackupCount { get; set; }

        /// <summary>With MonthlyBackupMode Rank: the rank of the weekday that picks the month's restore point.</summary>
        public MonthlyBackupRank? MonthlyBackupRank { get; set; }

        public DayOfWeek? MonthlyBackupRankDayOfWeek { get; set; }

        /// <summary>With MonthlyBackupMode Day: the day of the month that picks the month's restore point.</summary>
        public int? MonthlyBackupDayOfMonth { get; set; }

        public MonthlyBackupModeEnum? MonthlyBackupMode { get; set; }

        /// <summary>The monthly restore point of YearlyBackupMonth of each of the last this many years is kept.</summary>
        public int? YearlyBackupCount { get; set; }

        public MonthsOfTheYear? YearlyBackupMonth { get; set; }

        public string IanaTimeZoneId { get; set; }

        /// <summary>True when no rule is switched on, so that every restore point stays.</summary>
        public bool IsEmpty => AllBackupsDayCount == null && DailyBackupCount == null && MonthlyBackupCount == null && YearlyBackupCount == null;
    }
}
