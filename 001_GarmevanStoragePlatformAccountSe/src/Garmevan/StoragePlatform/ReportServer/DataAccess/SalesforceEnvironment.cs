using System;
using System.Data;
using SubSonic;

namespace Garmevan.StoragePlatform.ReportServer.DataAccess
{
    /// <summary>
    /// A Salesforce environment (organisation) protected in a backup group. A row of table SalesforceEnvironments.
    /// </summary>
    public class SalesforceEnvironment : ActiveRecord<SalesforceEnvironment>
    {
        public static readonly TableSchema.Table Schema = CreateSchema();

        private static TableSchema.Table CreateSchema()
        {
            var table = new TableSchema.Table("SalesforceEnvironments");
            table.AddColumn(Columns.Id, DbType.Int32, isPrimaryKey: true, autoIncrement: true);
            table.AddColumn(Columns.BackupGroupId, DbType.Int32);
            table.AddColumn(Columns.OrganizationId, DbType.String);
            table.AddColumn(Columns.EnvironmentType, DbType.Int32);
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
            public const string BackupGroupId = "BackupGroupId";
            public const string OrganizationId = "OrganizationId";
            public const string EnvironmentType = "EnvironmentType";
            public const string Deleted = "Deleted";
        }

        public int Id
        {
            get { return GetColumnValue<int>(Columns.Id); }
            set { SetColumnValue(Columns.Id, value); }
        }

        public int BackupGroupId
        {
            get { return GetColumnValue<int>(Columns.BackupGroupId); }
            set { SetColumnValue(Columns.BackupGroupId, value); }
        }

        public string OrganizationId
        {
            get { return GetColumnValue<string>(Columns.OrganizationId); }
            set { SetColumnValue(Columns.OrganizationId, value); }
        }

        public int EnvironmentType
        {
            get { return GetColumnValue<int>(Columns.EnvironmentType); }
            set { SetColumnValue(Columns.EnvironmentType, value); }
        }

        public bool Deleted
        {
            get { return GetColumnValue<bool>(Columns.Deleted); }
            set { SetColumnValue(Columns.Deleted, value); }
        }
    }

    /// <summary>
    /// Rows of table SalesforceEnvironments: new SalesforceEnvironmentCollection().Where(...).Load().
    /// </summary>
    public class SalesforceEnvironmentCollection : ActiveList<SalesforceEnvironment, SalesforceEnvironmentCollection>
    {
    }
}
