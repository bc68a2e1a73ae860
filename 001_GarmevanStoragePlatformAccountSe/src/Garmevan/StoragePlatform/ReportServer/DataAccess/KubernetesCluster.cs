using System;
using System.Data;
using SubSonic;

namespace Garmevan.StoragePlatform.ReportServer.DataAccess
{
    /// <summary>
    /// A Kubernetes cluster that backup sets protect. A row of table KubernetesClusters.
    /// </summary>
    public class KubernetesCluster : ActiveRecord<KubernetesCluster>
    {
        public static readonly TableSchema.Table Schema = CreateSchema();

        public KubernetesCluster()
        {
        }

        /// <summary>
        /// Loads the row with this id; IsNew stays true when there is none.
        /// </summary>
        public KubernetesCluster(int id)
        {
            LoadByKey(id);
        }

        private static TableSchema.Table CreateSchema()
        {
            var table = new TableSchema.Table("KubernetesClusters");
            table.AddColumn(Columns.Id, DbType.Int32, isPrimaryKey: true, autoIncrement: true);
            table.AddColumn(Columns.InstallationId, DbType.Guid);
            table.AddColumn(Columns.Name, DbType.String);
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
            public const string InstallationId = "InstallationId";
            public const string Name = "Name";
            public const string Deleted = "Deleted";
        }

        public int Id
        {
            get { return GetColumnValue<int>(Columns.Id); }
            set { SetColumnValue(Columns.Id, value); }
        }

        public Guid InstallationId
        {
            get { return GetColumnValue<Guid>(Columns.InstallationId); }
            set { SetColumnValue(Columns.InstallationId, value); }
        }

        public string Name
        {
            get { return GetColumnValue<string>(Columns.Name); }
            set { SetColumnValue(Columns.Name, value); }
        }

        public bool Deleted
        {
            get { return GetColumnValue<bool>(Columns.Deleted); }
            set { SetColumnValue(Columns.Deleted, value); }
        }
    }

    /// <summary>
    /// Rows of table KubernetesClusters: new KubernetesClusterCollection().Where(...).Load().
    /// </summary>
    public class KubernetesClusterCollection : ActiveList<KubernetesCluster, KubernetesClusterCollection>
    {
    }
}
