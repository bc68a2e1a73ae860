/*
 * Maps one row of the KubernetesCluster table through SubSonic's ActiveRecord, with a schema built
 * once per type and shared by all rows. Only the implicit parameterless constructor exists, so
 * rows are found through queries such as the one in KubernetesClusterBackupSet.
 */
using System;
using System.Data;

using SubSonic;

namespace Garmevan.StoragePlatform.AccountServer.DataAccess
{
    /// <summary>A Kubernetes cluster whose backups the platform records (table KubernetesCluster).</summary>
    public class KubernetesCluster : ActiveRecord<KubernetesCluster>
    {
        private static readonly TableSchema.Table schema = CreateSchema();

        /// <summary>The names of the columns.</summary>
        public static class Columns
        {
            public const string Id = "Id";
            public const string InstallationId = "InstallationId";
            public const string Name = "Name";
            public const string Deleted = "Deleted";
        }

        /// <summary>The table.</summary>
        public static TableSchema.Table Schema => schema;

        /// <inheritdoc />
        public override TableSchema.Table GetSchema() => schema;

        public int Id { get => GetColumnValue<int>(Columns.Id); set => SetColumnValue(Columns.Id, value); }

        /// <summary>
        /// The installation id is stored as text. The setter writes value.ToString() to match the
        /// String column below, while the getter asks the base class for a Guid back from that
        /// column.
        /// </summary>
        public Guid InstallationId { get => GetColumnValue<Guid>(Columns.InstallationId); set => SetColumnValue(Columns.InstallationId, value.ToString()); }

        public string Name { get => GetColumnValue<string>(Columns.Name); set => SetColumnValue(Columns.Name, value); }

        /// <summary>
        /// Deleted is a stored flag. Setting it changes only this column and removes no row.
        /// </summary>
        public bool Deleted { get => GetColumnValue<bool>(Columns.Deleted); set => SetColumnValue(Columns.Deleted, value); }

        private static TableSchema.Table CreateSchema()
        {
            var table = new TableSchema.Table("KubernetesCluster");
            table.AddColumn(Columns.Id, DbType.Int32, true, true);
            table.AddColumn(Columns.InstallationId, DbType.String);
            table.AddColumn(Columns.Name, DbType.String);
            table.AddColumn(Columns.Deleted, DbType.Boolean);
            return table;
        }
    }

    /// <summary>Rows of the table KubernetesCluster.</summary>
    public class KubernetesClusterCollection : ActiveList<KubernetesCluster, KubernetesClusterCollection>
    {
    }
}
