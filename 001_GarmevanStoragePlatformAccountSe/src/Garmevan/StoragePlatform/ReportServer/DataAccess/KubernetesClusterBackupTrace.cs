using System;
using System.Data;
using SubSonic;

namespace Garmevan.StoragePlatform.ReportServer.DataAccess
{
    /// <summary>
    /// One recorded backup of a Kubernetes cluster; the table's unique key refuses a second record of the same backup. A row of table KubernetesClusterBackupTraces.
    /// </summary>
    public class KubernetesClusterBackupTrace : ActiveRecord<KubernetesClusterBackupTrace>
    {
        public static readonly TableSchema.Table Schema = CreateSchema();

        private static TableSchema.Table CreateSchema()
        {
            var table = new TableSchema.Table("KubernetesClusterBackupTraces");
            table.AddColumn(Columns.LogDateTime, DbType.DateTime);
            table.AddColumn(Columns.ClusterId, DbType.Int32);
            table.AddColumn(Columns.BackupAccountId, DbType.Int32);
            table.AddColumn(Columns.BackupDate, DbType.DateTime);
            table.AddColumn(Columns.KubernetesVersion, DbType.String);
            table.AddColumn(Columns.NodeCount, DbType.Int32);
            table.AddColumn(Columns.Status, DbType.Int32);
            table.AddColumn(Columns.StatusMessage, DbType.String);
            table.AddColumn(Columns.Duration, DbType.Int32);
            table.AddColumn(Columns.BackupSize, DbType.Int64);
            table.AddColumn(Columns.BackupHasErrors, DbType.Boolean);
            table.AddColumn(Columns.BackupHasWarnings, DbType.Boolean);
            return table;
        }

        public override TableSchema.Table GetSchema()
        {
            return Schema;
        }

        public static class Columns
        {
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

        public DateTime LogDateTime
        {
            get { return GetColumnValue<DateTime>(Columns.LogDateTime); }
            set { SetColumnValue(Columns.LogDateTime, value); }
        }

        public int ClusterId
        {
            get { return GetColumnValue<int>(Columns.ClusterId); }
            set { SetColumnValue(Columns.ClusterId, value); }
        }

        public int BackupAccountId
        {
            get { return GetColumnValue<int>(Columns.BackupAccountId); }
            set { SetColumnValue(Columns.BackupAccountId, value); }
        }

        public DateTime BackupDate
        {
            get { return GetColumnValue<DateTime>(Columns.BackupDate); }
            set { SetColumnValue(Columns.BackupDate, value); }
        }

        public string KubernetesVersion
        {
            get { return GetColumnValue<string>(Columns.KubernetesVersion); }
            set { SetColumnValue(Columns.KubernetesVersion, value); }
        }

        public int NodeCount
        {
            get { return GetColumnValue<int>(Columns.NodeCount); }
            set { SetColumnValue(Columns.NodeCount, value); }
        }

        public int Status
        {
            get { return GetColumnValue<int>(Columns.Status); }
            set { SetColumnValue(Columns.Status, value); }
        }

        public string StatusMessage
        {
            get { return GetColumnValue<string>(Columns.StatusMessage); }
            set { SetColumnValue(Columns.StatusMessage, value); }
        }

        public int Duration
        {
            get { return GetColumnValue<int>(Columns.Duration); }
            set { SetColumnValue(Columns.Duration, value); }
        }

        public long BackupSize
        {
            get { return GetColumnValue<long>(Columns.BackupSize); }
            set { SetColumnValue(Columns.BackupSize, value); }
        }

        public bool BackupHasErrors
        {
            get { return GetColumnValue<bool>(Columns.BackupHasErrors); }
            set { SetColumnValue(Columns.BackupHasErrors, value); }
        }

        public bool BackupHasWarnings
        {
            get { return GetColumnValue<bool>(Columns.BackupHasWarnings); }
            set { SetColumnValue(Columns.BackupHasWarnings, value); }
        }
    }
}
