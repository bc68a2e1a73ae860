/*
 * Maps one row of the KubernetesClusterRestoreTrace table, one recorded restore of a cluster,
 * through SubSonic's ActiveRecord, with a schema built once and shared. It shares most columns
 * with the backup trace record. It lacks KubernetesVersion and NodeCount, adds RestoreDate, and
 * carries RestoreSize and restore flags where that record has backup ones. No field is filled in
 * on construction, and the cluster and backup account are held only as ids.
 */
using System;
using System.Data;

using SubSonic;

namespace Garmevan.StoragePlatform.AccountServer.DataAccess
{
    /// <summary>A restore of a Kubernetes cluster from a backup account (table KubernetesClusterRestoreTrace).</summary>
    public class KubernetesClusterRestoreTrace : ActiveRecord<KubernetesClusterRestoreTrace>
    {
        private static readonly TableSchema.Table schema = CreateSchema();

        /// <summary>The names of the columns.</summary>
        public static class Columns
        {
            public const string Id = "Id";
            public const string LogDateTime = "LogDateTime";
            public const string ClusterId = "ClusterId";
            public const string BackupAccountId = "BackupAccountId";
            public const string RestoreDate = "RestoreDate";
            public const string BackupDate = "BackupDate";
            public const string Status = "Status";
            public const string StatusMessage = "StatusMessage";
            public const string Duration = "Duration";
            public const string RestoreSize = "RestoreSize";
            public const string RestoreHasErrors = "RestoreHasErrors";
            public const string RestoreHasWarnings = "RestoreHasWarnings";
        }

        /// <summary>The table.</summary>
        public static TableSchema.Table Schema => schema;

        /// <inheritdoc />
        public override TableSchema.Table GetSchema() => schema;

        /// <summary>
        /// Id is a long over an Int64 column, so code that carries these ids must not narrow them
        /// to int.
        /// </summary>
        public long Id { get => GetColumnValue<long>(Columns.Id); set => SetColumnValue(Columns.Id, value); }

        public DateTime LogDateTime { get => GetColumnValue<DateTime>(Columns.LogDateTime); set => SetColumnValue(Columns.LogDateTime, value); }

        public int ClusterId { get => GetColumnValue<int>(Columns.ClusterId); set => SetColumnValue(Columns.ClusterId, value); }

        public int BackupAccountId { get => GetColumnValue<int>(Columns.BackupAccountId); set => SetColumnValue(Columns.BackupAccountId, value); }

        /// <summary>
        /// RestoreDate and BackupDate are kept in two columns, so one row carries both dates.
        /// Neither is filled in automatically.
        /// </summary>
        public DateTime RestoreDate { get => GetColumnValue<DateTime>(Columns.RestoreDate); set => SetColumnValue(Columns.RestoreDate, value); }

        public DateTime BackupDate { get => GetColumnValue<DateTime>(Columns.BackupDate); set => SetColumnValue(Columns.BackupDate, value); }

        /// <summary>
        /// Status is a plain int, with no check on its value here.
        /// </summary>
        public int Status { get => GetColumnValue<int>(Columns.Status); set => SetColumnValue(Columns.Status, value); }

        public string StatusMessage { get => GetColumnValue<string>(Columns.StatusMessage); set => SetColumnValue(Columns.StatusMessage, value); }

        /// <summary>
        /// Duration and RestoreSize are longs in Int64 columns. This class does not fix their
        /// units, so writers and readers must agree on them.
        /// </summary>
        public long Duration { get => GetColumnValue<long>(Columns.Duration); set => SetColumnValue(Columns.Duration, value); }

        public long RestoreSize { get => GetColumnValue<long>(Columns.RestoreSize); set => SetColumnValue(Columns.RestoreSize, value); }

        /// <summary>
        /// The error and warning flags are independent of each other and of Status.
        /// </summary>
        public bool RestoreHasErrors { get => GetColumnValue<bool>(Columns.RestoreHasErrors); set => SetColumnValue(Columns.RestoreHasErrors, value); }

        public bool RestoreHasWarnings { get => GetColumnValue<bool>(Columns.RestoreHasWarnings); set => SetColumnValue(Columns.RestoreHasWarnings, value); }

        private static TableSchema.Table CreateSchema()
        {
            var table = new TableSchema.Table("KubernetesClusterRestoreTrace");
            // This Int64 must stay in step with the long Id property above.
            table.AddColumn(Columns.Id, DbType.Int64, true, true);
            table.AddColumn(Columns.LogDateTime, DbType.DateTime);
            table.AddColumn(Columns.ClusterId, DbType.Int32);
            table.AddColumn(Columns.BackupAccountId, DbType.Int32);
            table.AddColumn(Columns.RestoreDate, DbType.DateTime);
            table.AddColumn(Columns.BackupDate, DbType.DateTime);
            table.AddColumn(Columns.Status, DbType.Int32);
            table.AddColumn(Columns.StatusMessage, DbType.String);
            table.AddColumn(Columns.Duration, DbType.Int64);
            table.AddColumn(Columns.RestoreSize, DbType.Int64);
            table.AddColumn(Columns.RestoreHasErrors, DbType.Boolean);
            table.AddColumn(Columns.RestoreHasWarnings, DbType.Boolean);
            return table;
        }
    }
}
