/*
 * Maps the BackupGroup table, which holds both groups and collections, through SubSonic's
 * ActiveRecord. CreateSchema builds the column list once, and the properties read and write values
 * by the names in Columns. IdColumn and DeletedColumn hand out that schema's column objects to
 * callers.
 */
using System.Data;

using SubSonic;

namespace Garmevan.StoragePlatform.AccountServer.DataAccess
{
    /// <summary>A backup group or collection, as the legacy services read and write it (table BackupGroup).</summary>
    public class BackupGroup : ActiveRecord<BackupGroup>
    {
        /// <summary>
        /// Created when the type is first used and shared by all instances. IdColumn and
        /// DeletedColumn look their columns up in this object, so both depend on those names being
        /// added in CreateSchema.
        /// </summary>
        private static readonly TableSchema.Table schema = CreateSchema();

        /// <summary>A new row.</summary>
        public BackupGroup()
        {
        }

        /// <summary>The row with the id; IsNew when there is none.</summary>
        public BackupGroup(int id)
        {
            // Loads by the key column Id; a row from the parameterless constructor starts with no
            // values preset.
            LoadByKey(id);
        }

        /// <summary>The names of the columns.</summary>
        public static class Columns
        {
            public const string Id = "Id";
            public const string Name = "Name";
            public const string ParentId = "ParentId";
            public const string GroupType = "GroupType";
            public const string MaxSize = "MaxSize";
            public const string DefaultLimit = "DefaultLimit";
            public const string Cert = "Cert";
            public const string SearchCert = "SearchCert";
            public const string Deleted = "Deleted";
        }

        /// <summary>The table.</summary>
        public static TableSchema.Table Schema => schema;

        /// <inheritdoc />
        public override TableSchema.Table GetSchema() => schema;

        /// <summary>The column Id.</summary>
        public static TableSchema.TableColumn IdColumn => schema.GetColumn(Columns.Id);

        /// <summary>The column Deleted.</summary>
        public static TableSchema.TableColumn DeletedColumn => schema.GetColumn(Columns.Deleted);

        public int Id { get => GetColumnValue<int>(Columns.Id); set => SetColumnValue(Columns.Id, value); }

        public string Name { get => GetColumnValue<string>(Columns.Name); set => SetColumnValue(Columns.Name, value); }

        /// <summary>
        /// Nullable, so a group whose parent column is null reads as null, unlike the other int
        /// properties, which have no null form.
        /// </summary>
        public int? ParentId { get => GetColumnValue<int?>(Columns.ParentId); set => SetColumnValue(Columns.ParentId, value); }

        public int GroupType { get => GetColumnValue<int>(Columns.GroupType); set => SetColumnValue(Columns.GroupType, value); }

        public int MaxSize { get => GetColumnValue<int>(Columns.MaxSize); set => SetColumnValue(Columns.MaxSize, value); }

        public int DefaultLimit { get => GetColumnValue<int>(Columns.DefaultLimit); set => SetColumnValue(Columns.DefaultLimit, value); }

        public string Cert { get => GetColumnValue<string>(Columns.Cert); set => SetColumnValue(Columns.Cert, value); }

        public string SearchCert { get => GetColumnValue<string>(Columns.SearchCert); set => SetColumnValue(Columns.SearchCert, value); }

        /// <summary>
        /// A flag on the row, not a filter: LoadByKey here loads the group whether or not this is
        /// true, so callers check it themselves.
        /// </summary>
        public bool Deleted { get => GetColumnValue<bool>(Columns.Deleted); set => SetColumnValue(Columns.Deleted, value); }

        private static TableSchema.Table CreateSchema()
        {
            var table = new TableSchema.Table("BackupGroup");
            // Id alone gets the two extra true arguments; every other column is added with only
            // its name and type.
            table.AddColumn(Columns.Id, DbType.Int32, true, true);
            table.AddColumn(Columns.Name, DbType.String);
            table.AddColumn(Columns.ParentId, DbType.Int32);
            // GroupType, MaxSize and DefaultLimit are Int32 to match their int properties.
            table.AddColumn(Columns.GroupType, DbType.Int32);
            table.AddColumn(Columns.MaxSize, DbType.Int32);
            table.AddColumn(Columns.DefaultLimit, DbType.Int32);
            table.AddColumn(Columns.Cert, DbType.String);
            table.AddColumn(Columns.SearchCert, DbType.String);
            table.AddColumn(Columns.Deleted, DbType.Boolean);
            return table;
        }
    }
}
