/*
 * Maps a row of SalesforceEnvironmentBackupTrace onto a record object that ties an environment id
 * and a backup account id to one backup's counts, status and duration. CreateSchema builds the
 * column list once into a static schema, the Columns constants give each column's name, and the
 * properties read and write values by those names through the ActiveRecord base. No collection
 * type is declared for it.
 */
using System;
using System.Data;

using SubSonic;

namespace Garmevan.StoragePlatform.AccountServer.DataAccess
{
    /// <summary>A backup of a Salesforce environment by a backup account (table SalesforceEnvironmentBackupTrace).</summary>
    public class SalesforceEnvironmentBackupTrace : ActiveRecord<SalesforceEnvironmentBackupTrace>
    {
        /// <summary>
        /// Shared by all instances through Schema and GetSchema; it is built during type
        /// initialisation, so an exception in CreateSchema surfaces as a type initialisation
        /// failure on first use of the class.
        /// </summary>
        private static readonly TableSchema.Table schema = CreateSchema();

        /// <summary>The names of the columns.</summary>
        public static class Columns
        {
            public const string Id = "Id";
            public const string LogDateTime = "LogDateTime";
            public const string EnvironmentId = "EnvironmentId";
            public const string BackupAccountId = "BackupAccountId";
            public const string BackupDate = "BackupDate";
            public const string SelectedObjectCount = "SelectedObjectCount";
            public const string ProtectedObjectCount = "ProtectedObjectCount";
            public const string UserCount = "UserCount";
            public const string Status = "Status";
            public const string StatusMessage = "StatusMessage";
            public const string Duration = "Duration";
        }

        /// <summary>The table.</summary>
        public static TableSchema.Table Schema => schema;

        /// <inheritdoc />
        public override TableSchema.Table GetSchema() => schema;

        /// <summary>
        /// Id is long against DbType.Int64, while EnvironmentId and BackupAccountId are int against
        /// Int32; a property's type and its column's type must change together.
        /// </summary>
        public long Id { get => GetColumnValue<long>(Columns.Id); set => SetColumnValue(Columns.Id, value); }

        /// <summary>
        /// LogDateTime and BackupDate are separate DateTime columns, so the time a row was written
        /// and the backup date it records can differ.
        /// </summary>
        public DateTime LogDateTime { get => GetColumnValue<DateTime>(Columns.LogDateTime); set => SetColumnValue(Columns.LogDateTime, value); }

        public int EnvironmentId { get => GetColumnValue<int>(Columns.EnvironmentId); set => SetColumnValue(Columns.EnvironmentId, value); }

        public int BackupAccountId { get => GetColumnValue<int>(Columns.BackupAccountId); set => SetColumnValue(Columns.BackupAccountId, value); }

        public DateTime BackupDate { get => GetColumnValue<DateTime>(Columns.BackupDate); set => SetColumnValue(Columns.BackupDate, value); }

        public int SelectedObjectCount { get => GetColumnValue<int>(Columns.SelectedObjectCount); set => SetColumnValue(Columns.SelectedObjectCount, value); }

        public int ProtectedObjectCount { get => GetColumnValue<int>(Columns.ProtectedObjectCount); set => SetColumnValue(Columns.ProtectedObjectCount, value); }

        public int UserCount { get => GetColumnValue<int>(Columns.UserCount); set => SetColumnValue(Columns.UserCount, value); }

        public int Status { get => GetColumnValue<int>(Columns.Status); set => SetColumnValue(Columns.Status, value); }

        public string StatusMessage { get => GetColumnValue<string>(Columns.StatusMessage); set => SetColumnValue(Columns.StatusMessage, value); }

        public long Duration { get => GetColumnValue<long>(Columns.Duration); set => SetColumnValue(Columns.Duration, value); }

        private static TableSchema.Table CreateSchema()
        {
            var table = new TableSchema.Table("SalesforceEnvironmentBackupTrace");
            // Only Id gets the two extra true flags; the other columns are added in the same order
            // as the Columns constants, and Duration keeps the Int64 type that Id has.
            table.AddColumn(Columns.Id, DbType.Int64, true, true);
            table.AddColumn(Columns.LogDateTime, DbType.DateTime);
            table.AddColumn(Columns.EnvironmentId, DbType.Int32);
            table.AddColumn(Columns.BackupAccountId, DbType.Int32);
            table.AddColumn(Columns.BackupDate, DbType.DateTime);
            table.AddColumn(Columns.SelectedObjectCount, DbType.Int32);
            table.AddColumn(Columns.ProtectedObjectCount, DbType.Int32);
            table.AddColumn(Columns.UserCount, DbType.Int32);
            table.AddColumn(Columns.Status, DbType.Int32);
            table.AddColumn(Columns.StatusMessage, DbType.String);
            table.AddColumn(Columns.Duration, DbType.Int64);
            return table;
        }
    }
}
