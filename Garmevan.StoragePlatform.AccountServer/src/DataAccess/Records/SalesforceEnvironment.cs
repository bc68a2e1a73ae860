/*
 * Maps a row of the SalesforceEnvironment table onto a record object, and
 * SalesforceEnvironmentCollection holds a list of them. CreateSchema builds a static schema once,
 * naming each column after a Columns constant, and every property reads or writes its column value
 * through those same names.
 */
using System;
using System.Data;

using SubSonic;

namespace Garmevan.StoragePlatform.AccountServer.DataAccess
{
    /// <summary>A Salesforce environment backed up into a backup group (table SalesforceEnvironment).</summary>
    public class SalesforceEnvironment : ActiveRecord<SalesforceEnvironment>
    {
        private static readonly TableSchema.Table schema = CreateSchema();

        /// <summary>The names of the columns.</summary>
        public static class Columns
        {
            public const string Id = "Id";
            public const string BackupGroupId = "BackupGroupId";
            public const string OrganizationId = "OrganizationId";
            public const string EnvironmentType = "EnvironmentType";
            public const string Deleted = "Deleted";
        }

        /// <summary>The table.</summary>
        public static TableSchema.Table Schema => schema;

        /// <inheritdoc />
        public override TableSchema.Table GetSchema() => schema;

        public int Id { get => GetColumnValue<int>(Columns.Id); set => SetColumnValue(Columns.Id, value); }

        public int BackupGroupId { get => GetColumnValue<int>(Columns.BackupGroupId); set => SetColumnValue(Columns.BackupGroupId, value); }

        public string OrganizationId { get => GetColumnValue<string>(Columns.OrganizationId); set => SetColumnValue(Columns.OrganizationId, value); }

        public int EnvironmentType { get => GetColumnValue<int>(Columns.EnvironmentType); set => SetColumnValue(Columns.EnvironmentType, value); }

        /// <summary>
        /// Each property's CLR type must match the DbType CreateSchema gives its column: Deleted is
        /// bool against DbType.Boolean, and OrganizationId is a string against DbType.String.
        /// </summary>
        public bool Deleted { get => GetColumnValue<bool>(Columns.Deleted); set => SetColumnValue(Columns.Deleted, value); }

        private static TableSchema.Table CreateSchema()
        {
            var table = new TableSchema.Table("SalesforceEnvironment");
            // Id is the only column given the two extra true flags, as in the trace tables; it is
            // Int32 here, which matches the int EnvironmentId of those traces.
            table.AddColumn(Columns.Id, DbType.Int32, true, true);
            table.AddColumn(Columns.BackupGroupId, DbType.Int32);
            table.AddColumn(Columns.OrganizationId, DbType.String);
            table.AddColumn(Columns.EnvironmentType, DbType.Int32);
            table.AddColumn(Columns.Deleted, DbType.Boolean);
            return table;
        }
    }

    /// <summary>Rows of the table SalesforceEnvironment.</summary>
    public class SalesforceEnvironmentCollection : ActiveList<SalesforceEnvironment, SalesforceEnvironmentCollection>
    {
    }
}
