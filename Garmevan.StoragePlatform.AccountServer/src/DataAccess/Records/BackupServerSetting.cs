/*
 * Maps one row of the BackupServerSetting table to an object through SubSonic's ActiveRecord. The
 * table layout is built once into a static schema, and every property reads or writes its column
 * by the name held in Columns. A row is created empty with the parameterless constructor or
 * fetched by its Id with the other, and the base class does the loading and saving. The XML text
 * is stored and returned as a plain string, with no parsing here.
 */
using System.Data;

using SubSonic;

namespace Garmevan.StoragePlatform.AccountServer.DataAccess
{
    /// <summary>Settings (XML) that the account server hands to the servers they apply to (table BackupServerSetting).</summary>
    public class BackupServerSetting : ActiveRecord<BackupServerSetting>
    {
        /// <summary>
        /// Built once, when the type is first used. Schema and GetSchema both hand out this same
        /// instance, so every row of the type shares one table description.
        /// </summary>
        private static readonly TableSchema.Table schema = CreateSchema();

        /// <summary>A new row.</summary>
        public BackupServerSetting()
        {
        }

        /// <summary>The row with the id; IsNew when there is none.</summary>
        public BackupServerSetting(int id)
        {
            // When no row has this id, the object stays new and its fields hold no stored values,
            // so check IsNew before reading them.
            LoadByKey(id);
        }

        /// <summary>The names of the columns.</summary>
        public static class Columns
        {
            /// <summary>
            /// Each constant must equal the database column name. The properties and CreateSchema
            /// both go through these constants, so a column name is changed here in one place.
            /// </summary>
            public const string Id = "Id";
            public const string Name = "Name";
            public const string ServerTypeId = "ServerTypeId";
            public const string RegionId = "RegionId";
            public const string StoragePoolId = "StoragePoolId";
            public const string ServerId = "ServerId";
            public const string Xml = "Xml";
        }

        /// <summary>The table.</summary>
        public static TableSchema.Table Schema => schema;

        /// <inheritdoc />
        public override TableSchema.Table GetSchema() => schema;

        public int Id { get => GetColumnValue<int>(Columns.Id); set => SetColumnValue(Columns.Id, value); }

        public string Name { get => GetColumnValue<string>(Columns.Name); set => SetColumnValue(Columns.Name, value); }

        public int ServerTypeId { get => GetColumnValue<int>(Columns.ServerTypeId); set => SetColumnValue(Columns.ServerTypeId, value); }

        /// <summary>
        /// RegionId, StoragePoolId and ServerId are nullable ints, so a row can leave any of them
        /// unset. ServerTypeId is a plain int.
        /// </summary>
        public int? RegionId { get => GetColumnValue<int?>(Columns.RegionId); set => SetColumnValue(Columns.RegionId, value); }

        public int? StoragePoolId { get => GetColumnValue<int?>(Columns.StoragePoolId); set => SetColumnValue(Columns.StoragePoolId, value); }

        public int? ServerId { get => GetColumnValue<int?>(Columns.ServerId); set => SetColumnValue(Columns.ServerId, value); }

        public string Xml { get => GetColumnValue<string>(Columns.Xml); set => SetColumnValue(Columns.Xml, value); }

        private static TableSchema.Table CreateSchema()
        {
            var table = new TableSchema.Table("BackupServerSetting");
            table.AddColumn(Columns.Id, DbType.Int32, true, true);
            table.AddColumn(Columns.Name, DbType.String);
            table.AddColumn(Columns.ServerTypeId, DbType.Int32);
            table.AddColumn(Columns.RegionId, DbType.Int32);
            table.AddColumn(Columns.StoragePoolId, DbType.Int32);
            table.AddColumn(Columns.ServerId, DbType.Int32);
            table.AddColumn(Columns.Xml, DbType.String);
            return table;
        }
    }

    /// <summary>Rows of the table BackupServerSetting.</summary>
    public class BackupServerSettingCollection : ActiveList<BackupServerSetting, BackupServerSettingCollection>
    {
    }
}
