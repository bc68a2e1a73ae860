/*
 * Maps one row of the KubernetesClusterBackupSet table through SubSonic's ActiveRecord, with a
 * schema built once and shared. Each row links a cluster, by ClusterId, to a backup group, by
 * BackupGroupId. The KubernetesCluster property follows the ClusterId link by querying the
 * KubernetesCluster table each time it is read.
 */
using System;
using System.Data;

using SubSonic;

namespace Garmevan.StoragePlatform.AccountServer.DataAccess
{
    /// <summary>The backups of a Kubernetes cluster into a backup group (table KubernetesClusterBackupSet).</summary>
    public class KubernetesClusterBackupSet : ActiveRecord<KubernetesClusterBackupSet>
    {
        private static readonly TableSchema.Table schema = CreateSchema();

        /// <summary>The names of the columns.</summary>
        public static class Columns
        {
            public const string Id = "Id";
            public const string ClusterId = "ClusterId";
            public const string BackupGroupId = "BackupGroupId";
            public const string Deleted = "Deleted";
        }

        /// <summary>The table.</summary>
        public static TableSchema.Table Schema => schema;

        /// <inheritdoc />
        public override TableSchema.Table GetSchema() => schema;

        public int Id { get => GetColumnValue<int>(Columns.Id); set => SetColumnValue(Columns.Id, value); }

        /// <summary>
        /// ClusterId is matched against KubernetesCluster.Id. The KubernetesCluster property below
        /// builds a new collection, filters it on this value and loads it on every read, so read
        /// that property once into a local when it is needed more than once. Find with an
        /// always-true predicate takes the first loaded row. Inside that expression,
        /// KubernetesCluster.Columns names the type's nested class, not the property.
        /// </summary>
        public int ClusterId { get => GetColumnValue<int>(Columns.ClusterId); set => SetColumnValue(Columns.ClusterId, value); }

        public int BackupGroupId { get => GetColumnValue<int>(Columns.BackupGroupId); set => SetColumnValue(Columns.BackupGroupId, value); }

        public bool Deleted { get => GetColumnValue<bool>(Columns.Deleted); set => SetColumnValue(Columns.Deleted, value); }

        /// <summary>The cluster of the backup set.</summary>
        public KubernetesCluster KubernetesCluster => new KubernetesClusterCollection().Where(KubernetesCluster.Columns.Id, ClusterId).Load().Find(c => true);

        private static TableSchema.Table CreateSchema()
        {
            var table = new TableSchema.Table("KubernetesClusterBackupSet");
            table.AddColumn(Columns.Id, DbType.Int32, true, true);
            table.AddColumn(Columns.ClusterId, DbType.Int32);
            table.AddColumn(Columns.BackupGroupId, DbType.Int32);
            table.AddColumn(Columns.Deleted, DbType.Boolean);
            return table;
        }
    }

    /// <summary>Rows of the table KubernetesClusterBackupSet.</summary>
    public class KubernetesClusterBackupSetCollection : ActiveList<KubernetesClusterBackupSet, KubernetesClusterBackupSetCollection>
    {
    }
}
