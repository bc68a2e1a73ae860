using System;
using System.Data;

using SubSonic;

namespace Garmevan.StoragePlatform.AccountServer.DataAccess
{
    /// <summary>A backup group with its path and storage server, as the legacy services read it (view BackupGroupInfo).</summary>
    public class BackupGroupInfo : ActiveRecord<BackupGroupInfo>
    {
        private static readonly TableSchema.Table schema = CreateSchema();

        /// <summary>An empty row.</summary>
        public BackupGroupInfo()
        {
        }

        /// <summary>The first row whose column holds the value; IsNew when there is none.</summary>
        public BackupGroupInfo(string columnName, object value)
        {
            LoadByParam(columnName, value);
        }

        /// <summary>The names of the columns.</summary>
        public static class Columns
        {
            public const string Id = "Id";
            public const string Name = "Name";
            public const string GroupKey = "GroupKey";
            public const string GroupGuid = "GroupGuid";
            public const string GroupPath = "GroupPath";
        }

        /// <summary>The view.</summary>
        public static TableSchema.Table Schema => schema;

        /// <inheritdoc />
        public override TableSchema.Table GetSchema() => schema;

        public int Id => GetColumnValue<int>(Columns.Id);

        public string Name => GetColumnValue<string>(Columns.Name);

        public string GroupKey => GetColumnValue<string>(Columns.GroupKey);

        public Guid GroupGuid => GetColumnValue<Guid>(Columns.GroupGuid);

        /// <summary>The names of the groups from the root down to this one.</summary>
        public string GroupPath => GetColumnValue<string>(Columns.GroupPath);

        private static TableSchema.Table CreateSchema()
        {
            var table = new TableSchema.Table("BackupGroupInfo");
            table.AddColumn(Columns.Id, DbType.Int32, true);
            table.AddColumn(Columns.Name, DbType.String);
            table.AddColumn(Columns.GroupKey, DbType.String);
            table.AddColumn(Columns.GroupGuid, DbType.Guid);
            table.AddColumn(Columns.GroupPath, DbType.String);
            return table;
        }
    }

    /// <summary>Rows of the view BackupGroupInfo.</summary>
    public class BackupGroupInfoCollection : ActiveList<BackupGroupInfo, BackupGroupInfoCollection>
    {
    }
}
