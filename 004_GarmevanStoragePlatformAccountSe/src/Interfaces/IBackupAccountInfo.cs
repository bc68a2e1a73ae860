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
    }
}
