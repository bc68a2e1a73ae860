namespace Garmevan.StoragePlatform.AccountServer.Interfaces
{
    /// <summary>A backup account with its group and storage server (view BackupAccountInfo).</summary>
    public interface IBackupAccountInfo
    {
        int Id { get; }

        string Guid { get; }

        string AccountName { get; }

        int BackupGroupId { get; }

        /// <summary>Name of the group of the account.</summary>
        string BackupGroup { get; }

        string StorageServerGuid { get; }

        /// <summary>Address of the storage server of the account; null when it has none.</summary>
        string StorageServer { get; }

        /// <summary>Port of the storage server of the account; 0 when it has none.</summary>
        int StorageServerPort { get; }

        string FixedKey { get; }

        string PasswordHash { get; }

        /// <summary>The account type: the client type (edition) it was created for.</summary>
        int TypeId { get; }

        /// <summary>The storage limit in MB.</summary>
        int Limit { get; }

        /// <summary>False when the account is disabled.</summary>
        bool Active { get; }
            /// <summary>GUID of the account's group.</summary>
        System.Guid GroupGuid { get; }

        /// <summary>The group shows its advert in the client.</summary>
        bool GroupForceAdvert { get; }

        /// <summary>Hard storage limit in MB; null when it is the limit.</summary>
        int? HardLimit { get; }

        /// <summary>The account is registered, not an evaluation.</summary>
        bool Registered { get; }

        /// <summary>The storage server of the account as "ip:port".</summary>
        string StorageServerIpPort { get; }

        /// <summary>Address of the account's mirror server; null when it has none.</summary>
        string MirrorServer { get; }

        /// <summary>The mirror server of the account as "ip:port".</summary>
        string MirrorServerIpPort { get; }

        /// <summary>Time of the account's last backup.</summary>
        System.DateTime? LastBackupDate { get; }

        /// <summary>The account may back up.</summary>
        bool BackupEnabled { get; }

        /// <summary>Size below which files are kept as small files; null for the default.</summary>
        int? SmallFileThreshold { get; }

        /// <summary>Protocol version of the account's client.</summary>
        int? ClientProtocolVersion { get; }

        /// <summary>The client's own telemetry configuration (JSON); null for the platform's.</summary>
        string ClientInstrumentation { get; }

        /// <summary>The profiled settings of the account's group, by name.</summary>
        System.Collections.Generic.Dictionary<string, string> ParseProfile();

        /// <summary>The addresses of the slave account servers that the client may use.</summary>
        string[] GetSlaveAccountServers();

        /// <summary>The client's telemetry configuration for the account.</summary>
        Newtonsoft.Json.Linq.JObject GetClientInstrumenation(string instrumentation, string groupName, string accountName);
    }
}
