using System;
using System.Data;
using SubSonic;

namespace Garmevan.StoragePlatform.ReportServer.DataAccess
{
    /// <summary>
    /// One recorded restore of a Kubernetes cluster; the table's unique key refuses a second record of the same restore. A row of table KubernetesClusterRestoreTraces.
    /// </summary>
    public class KubernetesClusterRestoreTrace : ActiveRecord<KubernetesClusterRestoreTrace>
    {
        public static readonly TableSchema.Table Schema = CreateSchema();

        private static TableSchema.Table CreateSchema()
        {
            var table = new TableSchema.Table("KubernetesClusterRestoreTraces");
            table.AddColumn(Columns.LogDateTime, DbType.DateTime);
            table.AddColumn(Columns.ClusterId, DbType.Int32);
            table.AddColumn(Columns.BackupAccountId, DbType.Int32);
            table.AddColumn(Columns.RestoreDate, DbType.DateTime);
            table.AddColumn(Columns.BackupDate, DbType.DateTime);
            table.AddColumn(Columns.Status, DbType.Int32);
            table.AddColumn(Columns.StatusMessage, DbType.String);
            table.AddColumn(Columns.Duration, DbType.Int32);
            table.AddColumn(Columns.RestoreSize, DbType.Int64);
            table.AddColumn(Columns.RestoreHasErrors, DbType.Boolean);
            table.AddColumn(Columns.RestoreHasWarnings, DbType.Boolean);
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
            public const string RestoreDate = "RestoreDate";
            public const string BackupDate = "BackupDate";
            public const string Status = "Status";
            public const string StatusMessage = "StatusMessage";
            public const string Duration = "Duration";
            public const string RestoreSize = "RestoreSize";
            public const string RestoreHasErrors = "RestoreHasErrors";
            public const string RestoreHasWarnings = "RestoreHasWarnings";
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

        public DateTime RestoreDate
        {
            get { return GetColumnValue<DateTime>(Columns.RestoreDate); }
            set { SetColumnValue(Columns.RestoreDate, value); }
        }

        public DateTime BackupDate
        {
            get { return GetColumnValue<DateTime>(Columns.BackupDate); }
            set { SetColumnValue(Columns.BackupDate, value); }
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

        public long RestoreSize
        {
            get { return GetColumnValue<long>(Columns.RestoreSize); }
            set { SetColumnValue(Columns.RestoreSize, value); }
        }

        public bool RestoreHasErrors
        {
            get { return GetColumnValue<bool>(Columns.RestoreHasErrors); }
            set { SetColumnValue(Columns.RestoreHasErrors, value); }
        }

        public bool RestoreHasWarnings
        {
            get { return GetColumnValue<bool>(Columns.RestoreHasWarnings); }
            set { SetColumnValue(Columns.RestoreHasWarnings, value); }
        }
    }
}
