/*
 * Maps the BackupAccountFeature table, where each row records when an account last used a plugin.
 * It follows the same ActiveRecord pattern: a static schema built once by CreateSchema, and
 * properties that read and write columns by the names in Columns.
 */
using System;
using System.Data;

using SubSonic;

namespace Garmevan.StoragePlatform.AccountServer.DataAccess
{
    /// <summary>When an account last used a feature (table BackupAccountFeature).</summary>
    public class BackupAccountFeature : ActiveRecord<BackupAccountFeature>
    {
        /// <summary>
        /// Shared by all instances and built once; PluginIdColumn looks its column up in this same
        /// object, so the name must be present in CreateSchema.
        /// </summary>
        private static readonly TableSchema.Table schema = CreateSchema();

        /// <summary>A new row.</summary>
        public BackupAccountFeature()
        {
        }

        /// <summary>The row with the id; IsNew when there is none.</summary>
        public BackupAccountFeature(int id)
        {
            // Loads by the key column Id. A row from the parameterless constructor has nothing
            // preset, so the caller sets every column before saving.
            LoadByKey(id);
        }

        /// <summary>The names of the columns.</summary>
        public static class Columns
        {
            public const string Id = "Id";
            public const string AccountId = "AccountId";
            public const string PluginId = "PluginId";
            public const string LastUsedDate = "LastUsedDate";
        }

        /// <summary>The table.</summary>
        public static TableSchema.Table Schema => schema;

        /// <inheritdoc />
        public override TableSchema.Table GetSchema() => schema;

        /// <summary>The column PluginId.</summary>
        public static TableSchema.TableColumn PluginIdColumn => schema.GetColumn(Columns.PluginId);

        public int Id { get => GetColumnValue<int>(Columns.Id); set => SetColumnValue(Columns.Id, value); }

        public int AccountId { get => GetColumnValue<int>(Columns.AccountId); set => SetColumnValue(Columns.AccountId, value); }

        public int PluginId { get => GetColumnValue<int>(Columns.PluginId); set => SetColumnValue(Columns.PluginId, value); }

        public DateTime LastUsedDate { get => GetColumnValue<DateTime>(Columns.LastUsedDate); set => SetColumnValue(Columns.LastUsedDate, value); }

        private static TableSchema.Table CreateSchema()
        {
            var table = new TableSchema.Table("BackupAccountFeature");
            // Only Id gets the two extra true arguments. AccountId and PluginId are plain Int32
            // columns, and no link to an account or plugin table is declared here.
            table.AddColumn(Columns.Id, DbType.Int32, true, true);
            table.AddColumn(Columns.AccountId, DbType.Int32);
            table.AddColumn(Columns.PluginId, DbType.Int32);
            table.AddColumn(Columns.LastUsedDate, DbType.DateTime);
            return table;
        }
    }
}
