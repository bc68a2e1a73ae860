/*
 * Maps one row of the Plugin table, a plugin or feature with its licence number, through
 * SubSonic's ActiveRecord, with a schema built once and shared. A row is created empty or loaded
 * by Id. IdColumn exposes the Id column's schema entry to code that builds queries on this table.
 */
using System;
using System.Data;

using SubSonic;

namespace Garmevan.StoragePlatform.AccountServer.DataAccess
{
    /// <summary>A plugin or feature of the platform and its licence number (table Plugin).</summary>
    public class Plugin : ActiveRecord<Plugin>
    {
        private static readonly TableSchema.Table schema = CreateSchema();

        /// <summary>A new row.</summary>
        public Plugin()
        {
        }

        /// <summary>The row with the id; IsNew when there is none.</summary>
        public Plugin(int id)
        {
            // With no matching row, the object stays new, so check IsNew before using its fields.
            LoadByKey(id);
        }

        /// <summary>The names of the columns.</summary>
        public static class Columns
        {
            public const string Id = "Id";
            public const string Description = "Description";
            public const string ShortName = "ShortName";
            /// <summary>
            /// The property and CreateSchema both use this constant, so the database column must
            /// carry exactly the name LicenceNr.
            /// </summary>
            public const string LicenceNr = "LicenceNr";
            public const string IsPlugin = "IsPlugin";
            public const string IsFeature = "IsFeature";
        }

        /// <summary>The table.</summary>
        public static TableSchema.Table Schema => schema;

        /// <inheritdoc />
        public override TableSchema.Table GetSchema() => schema;

        /// <summary>The column Id.</summary>
        public static TableSchema.TableColumn IdColumn => schema.GetColumn(Columns.Id);

        public int Id { get => GetColumnValue<int>(Columns.Id); set => SetColumnValue(Columns.Id, value); }

        public string Description { get => GetColumnValue<string>(Columns.Description); set => SetColumnValue(Columns.Description, value); }

        public string ShortName { get => GetColumnValue<string>(Columns.ShortName); set => SetColumnValue(Columns.ShortName, value); }

        public int LicenceNr { get => GetColumnValue<int>(Columns.LicenceNr); set => SetColumnValue(Columns.LicenceNr, value); }

        /// <summary>
        /// IsPlugin and IsFeature are two independent flags, and nothing here stops a row from
        /// having both or neither set.
        /// </summary>
        public bool IsPlugin { get => GetColumnValue<bool>(Columns.IsPlugin); set => SetColumnValue(Columns.IsPlugin, value); }

        public bool IsFeature { get => GetColumnValue<bool>(Columns.IsFeature); set => SetColumnValue(Columns.IsFeature, value); }

        private static TableSchema.Table CreateSchema()
        {
            var table = new TableSchema.Table("Plugin");
            table.AddColumn(Columns.Id, DbType.Int32, true, true);
            table.AddColumn(Columns.Description, DbType.String);
            table.AddColumn(Columns.ShortName, DbType.String);
            table.AddColumn(Columns.LicenceNr, DbType.Int32);
            table.AddColumn(Columns.IsPlugin, DbType.Boolean);
            table.AddColumn(Columns.IsFeature, DbType.Boolean);
            return table;
        }
    }
}
