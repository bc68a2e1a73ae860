using System;

namespace Garmevan.StoragePlatform.AccountServer.DataTransferObjects.GetAll
{
    /// <summary>A backup account with its statistics, as api/backup/Groups/{id}/accounts and /machines list it.</summary>
    public class dtoBackupAccountGetAll
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public int BackupGroupId { get; set; }

        /// <summary>The account type (client edition).</summary>
        public int Type { get; set; }

        public string Guid { get; set; }

        /// <summary>The version of the account's client.</summary>
        public string Version { get; set; }

        /// <summary>The storage limit in bytes.</summary>
        public long Limit { get; set; }

        public bool Active { get; set; }

        public DateTime CreatedDate { get; set; }

        public int? BackupCount { get; set; }

        public long? OnDiskSize { get; set; }

        public long? FilesProtected { get; set; }

        public long? DataSelectedSize { get; set; }

        public long? FilesSelected { get; set; }

        public long? DataProtected { get; set; }

        public long? DataProtectedLastBackup { get; set; }

        public long? FilesProtectedLastBackup { get; set; }

        public DateTime? LastBackupDate { get; set; }

        public int? LastBackupStatus { get; set; }

        public int? ArchiveCount { get; set; }

        /// <summary>The plugins (features) of the machine.</summary>
        public string Features { get; set; }

        public DateTime? LastArchiveDate { get; set; }

        public int? LastArchiveStatus { get; set; }

        /// <summary>The address the client last called from.</summary>
        public string LastIp { get; set; }

        /// <summary>The group of the account.</summary>
        public string Location { get; set; }

        public string MirrorServer { get; set; }

        public string StorageServer { get; set; }
    }
}
