using System;
using System.Data;
using SubSonic;

namespace Garmevan.StoragePlatform.ReportServer.DataAccess
{
    /// <summary>
    /// A backup set: the backup group that holds the backups of a Kubernetes cluster. A row of table KubernetesClusterBackupSets.
    /// </summary>
    public class KubernetesClusterBackupSet : ActiveRecord<KubernetesClusterBackupSet>
    {
        public static readonly TableSchema.Table Schema = CreateSchema();

        private static TableSchema.Table CreateSchema()
        {
            var table = new TableSchema.Table("KubernetesClusterBackupSets");
            table.AddColumn(Columns.Id, DbType.Int32, isPrimaryKey: true, autoIncrement: true);
            table.AddColumn(Columns.ClusterId, DbType.Int32);
            table.AddColumn(Columns.BackupGroupId, DbType.Int32);
            table.AddColumn(Columns.Deleted, DbType.Boolean);
            return table;
        }

        public override TableSchema.Table GetSchema()
        {
            return Schema;
        }

        public static class Columns
        {
            public const string Id = "Id";
            public const string ClusterId = "ClusterId";
            public const string BackupGroupId = "BackupGroupId";
            public const string Deleted = "Deleted";
        }

        public int Id
        {
            get { return GetColumnValue<int>(Columns.Id); }
            set { SetColumnValue(Columns.Id, value); }
        }

        public int ClusterId
        {
            get { return GetColumnValue<int>(Columns.ClusterId); }
            set { SetColumnValue(Columns.ClusterId, value); }
        }

        public int BackupGroupId
        {
            get { return GetColumnValue<int>(Columns.BackupGroupId); }
            set { SetColumnValue(Columns.BackupGroupId, value); }
        }

        public bool Deleted
        {
            get { return GetColumnValue<bool>(Columns.Deleted); }
            set { SetColumnValue(Columns.Deleted, value); }
        }

        /// <summary>
        /// The cluster of this backup set, read from the database on each call.
        /// </summary>
        public KubernetesCluster KubernetesCluster
        {
            get { return new KubernetesCluster(ClusterId); }
        }
    }

    /// <summary>
    /// Rows of table KubernetesClusterBackupSets: new KubernetesClusterBackupSetCollection().Where(...).Load().
    /// </summary>
    public class KubernetesClusterBackupSetCollection : ActiveList<KubernetesClusterBackupSet, KubernetesClusterBackupSetCollection>
    {
    }
}
