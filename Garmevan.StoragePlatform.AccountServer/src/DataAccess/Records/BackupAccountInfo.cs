using System.Data;

using Garmevan.StoragePlatform.AccountServer.Interfaces;

using SubSonic;

namespace Garmevan.StoragePlatform.AccountServer.DataAccess
{
    /// <summary>A backup account with its group and storage server, as the legacy services read it (view BackupAccountInfo).</summary>
    public class BackupAccountInfo : BackupAccountInfoBase<BackupAccountInfo>
    {
        /// <summary>An empty row.</summary>
        public BackupAccountInfo()
        {
        }

        /// <summary>The first row whose column holds the value; IsNew when there is none.</summary>
        public BackupAccountInfo(string columnName, object value) : base(columnName, value)
        {
        }
    }

    /// <summary>The columns of the view BackupAccountInfo, for its records (BackupAccountInfo, BackupAccountInfoX).</summary>
    public abstract class BackupAccountInfoBase<T> : ActiveRecord<T>, IBackupAccountInfo where T : BackupAccountInfoBase<T>, new()
    {
        private static readonly TableSchema.Table schema = CreateSchema();

        /// <summary>An empty row.</summary>
        protected BackupAccountInfoBase()
        {
        }

        /// <summary>The first row whose column holds the value; IsNew when there is none.</summary>
        protected BackupAccountInfoBase(string columnName, object value)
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
            public const string MirroringEnabled = "MirroringEnabled";
            public const string LastMirrorDate = "LastMirrorDate";
            public const string MirrorServer = "MirrorServer";
            public const string MirrorServerPort = "MirrorServerPort";
            public const string ClientMaxVersion = "ClientMaxVersion";
            public const string Generation = "Generation";
            public const string GroupGuid = "GroupGuid";
            public const string GroupForceAdvert = "GroupForceAdvert";
            public const string HardLimit = "HardLimit";
            public const string Registered = "Registered";
            public const string StorageServerIpPort = "StorageServerIpPort";
            public const string MirrorServerIpPort = "MirrorServerIpPort";
            public const string LastBackupDate = "LastBackupDate";
            public const string BackupEnabled = "BackupEnabled";
            public const string SmallFileThreshold = "SmallFileThreshold";
            public const string ProfiledSettings = "ProfiledSettings";
            public const string ClientProtocolVersion = "ClientProtocolVersion";
            public const string ClientInstrumentation = "ClientInstrumentation";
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

        /// <summary>The account's group mirrors its accounts.</summary>
        public bool MirroringEnabled => GetColumnValue<bool>(Columns.MirroringEnabled);

        /// <summary>When the account's mirror last completed.</summary>
        public System.DateTime? LastMirrorDate => GetColumnValue<System.DateTime?>(Columns.LastMirrorDate);

        /// <summary>Address of the account's mirror server.</summary>
        public string MirrorServer => GetColumnValue<string>(Columns.MirrorServer);

        /// <summary>Port of the account's mirror server.</summary>
        public int? MirrorServerPort => GetColumnValue<int?>(Columns.MirrorServerPort);

        /// <summary>The newest client version of the account's group.</summary>
        public string ClientMaxVersion => GetColumnValue<string>(Columns.ClientMaxVersion);

        /// <summary>Client generation of the account.</summary>
        public int Generation => GetColumnValue<int>(Columns.Generation);

        /// <summary>GUID of the account's group.</summary>
        public System.Guid GroupGuid
        {
            get
            {
                // The driver reads a CHAR(36) column as a Guid.
                var value = GetColumnValue<object>(Columns.GroupGuid);
                return value is System.Guid guid ? guid : System.Guid.TryParse(value?.ToString(), out guid) ? guid : System.Guid.Empty;
            }
        }

        /// <summary>The group shows its advert in the client.</summary>
        public bool GroupForceAdvert => GetColumnValue<bool>(Columns.GroupForceAdvert);

        /// <summary>Hard storage limit in MB; null when it is the limit.</summary>
        public int? HardLimit => GetColumnValue<int?>(Columns.HardLimit);

        /// <summary>The account is registered (type 1), not an evaluation.</summary>
        public bool Registered => GetColumnValue<bool>(Columns.Registered);

        /// <summary>The storage server of the account as "ip:port"; null when it has none.</summary>
        public string StorageServerIpPort => GetColumnValue<string>(Columns.StorageServerIpPort);

        /// <summary>The mirror server of the account as "ip:port"; null when it has none.</summary>
        public string MirrorServerIpPort => GetColumnValue<string>(Columns.MirrorServerIpPort);

        /// <summary>Time of the account's last backup.</summary>
        public System.DateTime? LastBackupDate => GetColumnValue<System.DateTime?>(Columns.LastBackupDate);

        /// <summary>The account may back up.</summary>
        public bool BackupEnabled => GetColumnValue<bool>(Columns.BackupEnabled);

        /// <summary>Size below which files are kept as small files (the group's); null for the default.</summary>
        public int? SmallFileThreshold => GetColumnValue<int?>(Columns.SmallFileThreshold);

        /// <summary>The profiled settings (XML) of the account's group.</summary>
        public string ProfiledSettings => GetColumnValue<string>(Columns.ProfiledSettings);

        /// <summary>Protocol version of the account's client.</summary>
        public int? ClientProtocolVersion => GetColumnValue<int?>(Columns.ClientProtocolVersion);

        /// <summary>The client's own telemetry configuration (JSON); null for the platform's.</summary>
        public string ClientInstrumentation => GetColumnValue<string>(Columns.ClientInstrumentation);

        /// <summary>The profiled settings of the group, by name (ProfiledSettings/Setting/Value Name="..." elements).</summary>
        public System.Collections.Generic.Dictionary<string, string> ParseProfile() => AccountProfile.Parse(ProfiledSettings);

        /// <summary>The addresses of the slave account servers that the client may use.</summary>
        public string[] GetSlaveAccountServers() => AccountProfile.SlaveAccountServers();

        /// <summary>The client's telemetry configuration for the account.</summary>
        public Newtonsoft.Json.Linq.JObject GetClientInstrumenation(string instrumentation, string groupName, string accountName)
        {
            return Garmevan.StoragePlatform.Common.InstrumentationHelper.Instance.GetClientInstrumenation(instrumentation, groupName, accountName);
        }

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
            table.AddColumn(Columns.MirroringEnabled, DbType.Boolean);
            table.AddColumn(Columns.LastMirrorDate, DbType.DateTime);
            table.AddColumn(Columns.MirrorServer, DbType.String);
            table.AddColumn(Columns.MirrorServerPort, DbType.Int32);
            table.AddColumn(Columns.ClientMaxVersion, DbType.String);
            return table;
        }
    }
}
