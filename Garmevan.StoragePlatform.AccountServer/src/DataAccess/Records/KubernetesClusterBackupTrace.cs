/*
 * Maps one row of the KubernetesClusterBackupTrace table, one recorded backup of a cluster,
 * through SubSonic's ActiveRecord, with a schema built once and shared. Every field has both a
 * getter and a setter, and nothing is filled in on construction, so the code that records a backup
 * sets each field before saving. The cluster and the backup account are held only as ids, and
 * nothing here loads or checks them.
 */
using System;
using System.Data;

using SubSonic;

namespace Garmevan.StoragePlatform.AccountServer.DataAccess
{
    /// <summary>A backup of a Kubernetes cluster by a backup account (table KubernetesClusterBackupTrace).</summary>
    public class KubernetesClusterBackupTrace : ActiveRecord<KubernetesClusterBackupTrace>
    {
        private static readonly TableSchema.Table schema = CreateSchema();

        /// <summary>The names of the columns.</summary>
        public static class Columns
        {
            public const string Id = "Id";
            public const string LogDateTime = "LogDateTime";
            public const string ClusterId = "ClusterId";
            public const string BackupAccountId = "BackupAccountId";
            public const string BackupDate = "BackupDate";
            public const string KubernetesVersion = "KubernetesVersion";
            public const string NodeCount = "NodeCount";
            public const string Status = "Status";
            public const string StatusMessage = "StatusMessage";
            public const string Duration = "Duration";
            public const string BackupSize = "BackupSize";
            public const string BackupHasErrors = "BackupHasErrors";
            public const string BackupHasWarnings = "BackupHasWarnings";
        }

        /// <summary>The table.</summary>
        public static TableSchema.Table Schema => schema;

        /// <inheritdoc />
        public override TableSchema.Table GetSchema() => schema;

        /// <summary>
        /// Id is a long over an Int64 column, unlike the int keys of the other record types, so
        /// code that carries these ids must not narrow them to int.
        /// </summary>
        public long Id { get => GetColumnValue<long>(Columns.Id); set => SetColumnValue(Columns.Id, value); }

        /// <summary>
        /// LogDateTime and BackupDate are separate columns. Neither is set automatically, so the
        /// caller supplies both and their time zone.
        /// </summary>
        public DateTime LogDateTime { get => GetColumnValue<DateTime>(Columns.LogDateTime); set => SetColumnValue(Columns.LogDateTime, value); }

        public int ClusterId { get => GetColumnValue<int>(Columns.ClusterId); set => SetColumnValue(Columns.ClusterId, value); }

        public int BackupAccountId { get => GetColumnValue<int>(Columns.BackupAccountId); set => SetColumnValue(Columns.BackupAccountId, value); }

        public DateTime BackupDate { get => GetColumnValue<DateTime>(Columns.BackupDate); set => SetColumnValue(Columns.BackupDate, value); }

        public string KubernetesVersion { get => GetColumnValue<string>(Columns.KubernetesVersion); set => SetColumnValue(Columns.KubernetesVersion, value); }

        /// <summary>
        /// NodeCount and Status are plain ints, with no range or set of status values checked here.
        /// </summary>
        public int NodeCount { get => GetColumnValue<int>(Columns.NodeCount); set => SetColumnValue(Columns.NodeCount, value); }

        public int Status { get => GetColumnValue<int>(Columns.Status); set => SetColumnValue(Columns.Status, value); }

        public string StatusMessage { get => GetColumnValue<string>(Columns.StatusMessage); set => SetColumnValue(Columns.StatusMessage, value); }

        /// <summary>
        /// Duration and BackupSize are longs in Int64 columns. This class does not fix their units,
        /// so writers and readers must agree on them.
        /// </summary>
        public long Duration { get => GetColumnValue<long>(Columns.Duration); set => SetColumnValue(Columns.Duration, value); }

        public long BackupSize { get => GetColumnValue<long>(Columns.BackupSize); set => SetColumnValue(Columns.BackupSize, value); }

        /// <summary>
        /// BackupHasErrors and BackupHasWarnings are independent flags, apart from Status, so a row
        /// can have both, either or neither set.
        /// </summary>
        public bool BackupHasErrors { get => GetColumnValue<bool>(Columns.BackupHasErrors); set => SetColumnValue(Columns.BackupHasErrors, value); }

        public bool BackupHasWarnings { get => GetColumnValue<bool>(Columns.BackupHasWarnings); set => SetColumnValue(Columns.BackupHasWarnings, value); }

        private static TableSchema.Table CreateSchema()
        {
            var table = new TableSchema.Table("KubernetesClusterBackupTrace");
            // The Int64 type here must match the long Id property above. The two true flags appear
            // only on the Id column.
            table.AddColumn(Columns.Id, DbType.Int64, true, true);
            table.AddColumn(Columns.LogDateTime, DbType.DateTime);
            table.AddColumn(Columns.ClusterId, DbType.Int32);
            table.AddColumn(Columns.BackupAccountId, DbType.Int32);
            table.AddColumn(Columns.BackupDate, DbType.DateTime);
            table.AddColumn(Columns.KubernetesVersion, DbType.String);
            table.AddColumn(Columns.NodeCount, DbType.Int32);
            table.AddColumn(Columns.Status, DbType.Int32);
            table.AddColumn(Columns.StatusMessage, DbType.String);
            table.AddColumn(Columns.Duration, DbType.Int64);
            table.AddColumn(Columns.BackupSize, DbType.Int64);
            table.AddColumn(Columns.BackupHasErrors, DbType.Boolean);
            table.AddColumn(Columns.BackupHasWarnings, DbType.Boolean);
            return table;
        }
    }
}
