/*
 * Holds one retention policy row, which BackupGroups reaches through RetentionPolicyId and its
 * RetentionPolicy navigation property.
 */
using System;

namespace Garmevan.StoragePlatform.AccountServer.Models
{
    /// <summary>
    /// Snapshot retention policies for virtual machines and bare metal endpoints
    /// </summary>
    public class RetentionPolicies
    {
        public int Id { get; set; }

        /// <summary>
        /// Each count or setting here is nullable, so it can be absent even when its matching
        /// Enabled flag is true.
        /// </summary>
        public Nullable<int> AllBackupsDayCount { get; set; }

        public Nullable<int> DailyBackupCount { get; set; }

        public Nullable<int> MonthlyBackupCount { get; set; }

        public Nullable<int> MonthlyBackupRank { get; set; }

        public Nullable<int> MonthlyBackupRankDayOfWeek { get; set; }

        public Nullable<int> MonthlyBackupDayOfMonth { get; set; }

        public Nullable<int> MonthlyBackupMode { get; set; }

        public Nullable<int> YearlyBackupCount { get; set; }

        public Nullable<int> YearlyBackupMonth { get; set; }

        /// <summary>
        /// TimeZone is kept as a plain string, with no parsing or checks in this type.
        /// </summary>
        public string TimeZone { get; set; }

        /// <summary>
        /// The four Enabled flags are non-nullable and default to false on a new instance.
        /// </summary>
        public bool AllBackupsDayEnabled { get; set; }

        public bool DailyBackupEnabled { get; set; }

        public bool MonthlyBackupEnabled { get; set; }

        public bool YearlyBackupEnabled { get; set; }
    }
}
