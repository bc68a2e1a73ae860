/*
 * Represents one row of the AgentDeployment table as a SubSonic active record. Each property reads
 * or writes its column by name through GetColumnValue and SetColumnValue. The static schema, built
 * once by CreateSchema, gives the base class the table name and column types. A row is either
 * loaded by key through the int constructor or created empty to log a new deployment.
 */
using System;
using System.Data;

using SubSonic;

namespace Garmevan.StoragePlatform.AccountServer.DataAccess
{
    /// <summary>A log of an agent's deployment on a machine, as the deploying agent reports it (table AgentDeployment).</summary>
    public class AgentDeployment : ActiveRecord<AgentDeployment>
    {
        /// <summary>
        /// Built once when the type is initialised and shared by every instance through Schema and
        /// GetSchema.
        /// </summary>
        private static readonly TableSchema.Table schema = CreateSchema();

        /// <summary>A new row.</summary>
        public AgentDeployment()
        {
        }

        /// <summary>The row with the id; IsNew when there is none.</summary>
        public AgentDeployment(int id)
        {
            // If no row has this id, the record stays new, so callers should check IsNew before
            // using it.
            LoadByKey(id);
        }

        /// <summary>The names of the columns.</summary>
        public static class Columns
        {
            /// <summary>
            /// These constants are used both for the schema columns and for the property lookups,
            /// so renaming one changes both.
            /// </summary>
            public const string Id = "Id";
            public const string BackupGroupId = "BackupGroupId";
            public const string BackupAccount = "BackupAccount";
            public const string DeploymentDate = "DeploymentDate";
            public const string State = "State";
            public const string LogMessages = "LogMessages";
        }

        /// <summary>The table.</summary>
        public static TableSchema.Table Schema => schema;

        /// <inheritdoc />
        public override TableSchema.Table GetSchema() => schema;

        public int Id { get => GetColumnValue<int>(Columns.Id); set => SetColumnValue(Columns.Id, value); }

        /// <summary>
        /// BackupGroupId, DeploymentDate and State are non-nullable value types, unlike the two
        /// string columns.
        /// </summary>
        public int BackupGroupId { get => GetColumnValue<int>(Columns.BackupGroupId); set => SetColumnValue(Columns.BackupGroupId, value); }

        public string BackupAccount { get => GetColumnValue<string>(Columns.BackupAccount); set => SetColumnValue(Columns.BackupAccount, value); }

        public DateTime DeploymentDate { get => GetColumnValue<DateTime>(Columns.DeploymentDate); set => SetColumnValue(Columns.DeploymentDate, value); }

        public int State { get => GetColumnValue<int>(Columns.State); set => SetColumnValue(Columns.State, value); }

        public string LogMessages { get => GetColumnValue<string>(Columns.LogMessages); set => SetColumnValue(Columns.LogMessages, value); }

        private static TableSchema.Table CreateSchema()
        {
            var table = new TableSchema.Table("AgentDeployment");
            // Id is the only column added with two extra flags set; the other columns take just a
            // name and a type.
            table.AddColumn(Columns.Id, DbType.Int32, true, true);
            table.AddColumn(Columns.BackupGroupId, DbType.Int32);
            table.AddColumn(Columns.BackupAccount, DbType.String);
            table.AddColumn(Columns.DeploymentDate, DbType.DateTime);
            table.AddColumn(Columns.State, DbType.Int32);
            table.AddColumn(Columns.LogMessages, DbType.String);
            // The columns are added in this order under the names from Columns, which keeps the
            // properties and the schema in step.
            return table;
        }
    }
}
