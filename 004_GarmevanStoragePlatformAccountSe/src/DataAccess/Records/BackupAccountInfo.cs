using System.Data;

using Garmevan.StoragePlatform.AccountServer.Interfaces;

using SubSonic;

namespace Garmevan.StoragePlatform.AccountServer.DataAccess
{
    /// <summary>A backup account with its group and storage server, as the legacy services read it (view BackupAccountInfo).</summary>
    public class BackupAccountInfo : ActiveRecord<BackupAccountInfo>, IBackupAccountInfo
    {
        private static readonly TableSchema.Table schema = CreateSchema();

        /// <summary>An empty row.</summary>
        public BackupAccountInfo()
        {
        }

        /// <summary>The first row whose column holds the value; IsNew when there is none.</summary>
        public BackupAccountInfo(string columnName, object value)
        {
            LoadByParam(columnName, value);
        }

        /// <summary>The names of the columns.</summary>
        public static class Columns
        {
            public const string Id = "Id";
            public const string Guid = "Guid";
            public const string AccountName = "AccountName";
            public const string BackupGroupId = "BackupGroupId";
            public const string BackupGroup = "BackupGroup";
            public const string StorageServerGuid = "StorageServerGuid";
            public const string StorageServer = "StorageServer";
            public const string StorageServerPort = "StorageServerPort";
            public const string AutoUpdate = "AutoUpdate";
            public const string FixedKey = "FixedKey";
            public const string PasswordHash = "PasswordHash";
            public const string AdvertURL = "AdvertURL";
            public const string TypeId = "TypeId";
            public const string Limit = "Limit";
            public const string Disabled = "Disabled";
            public const string GroupDisabled = "GroupDisabled";
        }

        /// <summary>The view.</summary>
        public static TableSchema.Table Schema => schema;

        /// <inheritdoc />
        public override TableSchema.Table GetSchema() => schema;

        public int Id => GetColumnValue<int>(Columns.Id);

        public string Guid => GetColumnValue<string>(Columns.Guid);

        public string AccountName => GetColumnValue<string>(Columns.AccountName);

        public int BackupGroupId => GetColumnValue<int>(Columns.BackupGroupId);

        public string BackupGroup => GetColumnValue<string>(Columns.BackupGroup);

        public string StorageServerGuid => GetColumnValue<string>(Columns.StorageServerGuid);

        public string StorageServer => GetColumnValue<string>(Columns.StorageServer);

        /// <summary>Port of the storage server of the account; 0 when it has none.</summary>
        public int StorageServerPort => GetColumnValue<int?>(Columns.StorageServerPort) ?? 0;

        public int AutoUpdate => GetColumnValue<int>(Columns.AutoUpdate);

        public string FixedKey => GetColumnValue<string>(Columns.FixedKey);

        public string PasswordHash => GetColumnValue<string>(Columns.PasswordHash);

        public string AdvertURL => GetColumnValue<string>(Columns.AdvertURL);

        /// <summary>The account type: the client type (edition) it was created for.</summary>
        public int TypeId => GetColumnValue<int>(Columns.TypeId);

        /// <summary>The storage limit in MB.</summary>
        public int Limit => GetColumnValue<int>(Columns.Limit);

        /// <summary>False when the account is disabled.</summary>
        public bool Active => !GetColumnValue<bool>(Columns.Disabled);

        /// <summary>True when the group of the account is disabled.</summary>
        public bool GroupDisabled => GetColumnValue<bool>(Columns.GroupDisabled);

        private static TableSchema.Table CreateSchema()
        {
            var table = new TableSchema.Table("BackupAccountInfo");
            table.AddColumn(Columns.Id, DbType.Int32, true);
            table.AddColumn(Columns.Guid, DbType.String);
            table.AddColumn(Columns.AccountName, DbType.String);
            table.AddColumn(Columns.BackupGroupId, DbType.Int32);
            table.AddColumn(Columns.BackupGroup, DbType.String);
            table.AddColumn(Columns.StorageServerGuid, DbType.String);
            table.AddColumn(Columns.StorageServer, DbType.String);
            table.AddColumn(Columns.StorageServerPort, DbType.Int32);
            table.AddColumn(Columns.AutoUpdate, DbType.Int32);
            table.AddColumn(Columns.FixedKey, DbType.String);
            table.AddColumn(Columns.PasswordHash, DbType.String);
            table.AddColumn(Columns.AdvertURL, DbType.String);
            table.AddColumn(Columns.TypeId, DbType.Int32);
            table.AddColumn(Columns.Limit, DbType.Int32);
            table.AddColumn(Columns.Disabled, DbType.Boolean);
            table.AddColumn(Columns.GroupDisabled, DbType.Boolean);
            return table;
        }
    }
}
