namespace Garmevan.StoragePlatform.AccountServer.Interfaces
{
    /// <summary>A stored backup account: what is pushed to its storage server as the account's settings.</summary>
    public interface IBackupAccount
    {
        /// <summary>Key of the account.</summary>
        int Id { get; }

        /// <summary>GUID of the account.</summary>
        string Guid { get; }

        /// <summary>Name of the account in its group.</summary>
        string AccountName { get; }

        /// <summary>Key of the group of the account.</summary>
        int BackupGroupId { get; }

        /// <summary>The account's data key, locked with its account key (see SPUtils.GetFixedKey).</summary>
        string FixedKey { get; }

        /// <summary>Client generation of the account.</summary>
        int Generation { get; }
    }
}
