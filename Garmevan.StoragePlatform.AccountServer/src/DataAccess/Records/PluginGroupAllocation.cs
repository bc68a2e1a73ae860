/*
 * Maps one row of the PluginGroupAllocation view onto a record object. CreateSchema builds the
 * column list once into a static schema, naming each column after a Columns constant. Each
 * property reads or writes its value under that same name through the ActiveRecord base. None of
 * the view's columns gets the extra flags the Id columns of the table records beside it carry.
 */
using System.Data;

using SubSonic;

namespace Garmevan.StoragePlatform.AccountServer.DataAccess
{
    /// <summary>
    /// The licences (plugins) allocated to a group with the number its accounts use, as the legacy services read them
    /// (view PluginGroupAllocation).
    /// </summary>
    public class PluginGroupAllocation : ActiveRecord<PluginGroupAllocation>
    {
        /// <summary>
        /// Built once, when the type is first used, and shared by every instance through Schema and
        /// GetSchema, so a change to CreateSchema affects all rows at once.
        /// </summary>
        private static readonly TableSchema.Table schema = CreateSchema();

        /// <summary>The names of the columns.</summary>
        public static class Columns
        {
            /// <summary>
            /// Each constant must equal the string AddColumn is given, because the properties and
            /// the schema both look values up by these strings; a rename must change both places.
            /// </summary>
            public const string GroupId = "GroupId";
            public const string PluginId = "PluginId";
            public const string IsFeature = "IsFeature";
            public const string GroupName = "GroupName";
            public const string GroupType = "GroupType";
            public const string LicenceNr = "LicenceNr";
            public const string ShortName = "ShortName";
            public const string Description = "Description";
            public const string Allocated = "Allocated";
            public const string Used = "Used";
        }

        /// <summary>The view.</summary>
        public static TableSchema.Table Schema => schema;

        /// <inheritdoc />
        public override TableSchema.Table GetSchema() => schema;

        public int GroupId { get => GetColumnValue<int>(Columns.GroupId); set => SetColumnValue(Columns.GroupId, value); }

        public int PluginId { get => GetColumnValue<int>(Columns.PluginId); set => SetColumnValue(Columns.PluginId, value); }

        public bool IsFeature { get => GetColumnValue<bool>(Columns.IsFeature); set => SetColumnValue(Columns.IsFeature, value); }

        public string GroupName { get => GetColumnValue<string>(Columns.GroupName); set => SetColumnValue(Columns.GroupName, value); }

        public int GroupType { get => GetColumnValue<int>(Columns.GroupType); set => SetColumnValue(Columns.GroupType, value); }

        public int LicenceNr { get => GetColumnValue<int>(Columns.LicenceNr); set => SetColumnValue(Columns.LicenceNr, value); }

        public string ShortName { get => GetColumnValue<string>(Columns.ShortName); set => SetColumnValue(Columns.ShortName, value); }

        public string Description { get => GetColumnValue<string>(Columns.Description); set => SetColumnValue(Columns.Description, value); }

        public int Allocated { get => GetColumnValue<int>(Columns.Allocated); set => SetColumnValue(Columns.Allocated, value); }

        /// <summary>
        /// Used is the only nullable property here, so it can carry an absent value where
        /// Allocated, an int, cannot; code that compares the two must deal with null first.
        /// </summary>
        public int? Used { get => GetColumnValue<int?>(Columns.Used); set => SetColumnValue(Columns.Used, value); }

        private static TableSchema.Table CreateSchema()
        {
            // The name given here is the database object the rows come from, and each DbType below
            // must agree with its property's CLR type (Int32 with int, Boolean with bool, String
            // with string).
            var table = new TableSchema.Table("PluginGroupAllocation");
            table.AddColumn(Columns.GroupId, DbType.Int32);
            table.AddColumn(Columns.PluginId, DbType.Int32);
            table.AddColumn(Columns.IsFeature, DbType.Boolean);
            table.AddColumn(Columns.GroupName, DbType.String);
            table.AddColumn(Columns.GroupType, DbType.Int32);
            table.AddColumn(Columns.LicenceNr, DbType.Int32);
            table.AddColumn(Columns.ShortName, DbType.String);
            table.AddColumn(Columns.Description, DbType.String);
            table.AddColumn(Columns.Allocated, DbType.Int32);
            table.AddColumn(Columns.Used, DbType.Int32);
            return table;
        }
    }
}
