using System;

namespace Garmevan.StoragePlatform.AccountServer.Models
{
    /// <summary>
    /// View of a backup account with its group and storage server
    /// </summary>
    public class BackupAccountView
    {
        /// <summary>Gets/sets Primary key of the account</summary>
        public int Id { get; set; }

        /// <summary>Gets/sets GUID of the account, used by backup clients to authenticate</summary>
        public string Guid { get; set; }

        /// <summary>Gets/sets Name of the account</summary>
        public string AccountName { get; set; }

        /// <summary>Gets/sets Key of the group the account belongs to</summary>
        public int BackupGroupId { get; set; }

        /// <summary>Gets/sets Name of the group the account belongs to</summary>
        public string BackupGroup { get; set; }

        /// <summary>Gets/sets Key of the storage server that holds the account</summary>
        public Nullable<int> BackupServerId { get; set; }

        /// <summary>Gets/sets GUID of the storage server that holds the account</summary>
        public string StorageServerGuid { get; set; }

        /// <summary>Gets/sets Address of the storage server that holds the account</summary>
        public string StorageServer { get; set; }

        /// <summary>Gets/sets Port of the storage server that holds the account</summary>
        public Nullable<int> StorageServerPort { get; set; }

        /// <summary>Gets/sets Client auto update mode (AutoUpdateMode)</summary>
        public int AutoUpdate { get; set; }

        /// <summary>Gets/sets Client generation of the account</summary>
        public int Generation { get; set; }

        /// <summary>Gets/sets Address the backup client last connected from</summary>
        public string ClientLastIP { get; set; }

        /// <summary>Gets/sets Account is disabled</summary>
        public bool Disabled { get; set; }

        /// <summary>Gets/sets Account is deleted</summary>
        public bool Deleted { get; set; }

        /// <summary>Gets/sets The date that the record was created</summary>
        public System.DateTime CreatedOn { get; set; }

        /// <summary>Gets/sets The account type (client edition)</summary>
        public int TypeId { get; set; }

        /// <summary>Gets/sets Storage limit of the account in MB</summary>
        public int Limit { get; set; }

        /// <summary>Gets/sets Account is enabled</summary>
        public bool Active { get; set; }

        /// <summary>Gets/sets Client version of the last backup</summary>
        public string ClientVersion { get; set; }

        /// <summary>Gets/sets Number of backups, as of the last backup</summary>
        public Nullable<int> BackupCount { get; set; }

        /// <summary>Gets/sets Size on disk, as of the last backup</summary>
        public Nullable<long> OnDiskSize { get; set; }

        /// <summary>Gets/sets Files on disk, as of the last backup</summary>
        public Nullable<long> OnDiskCount { get; set; }

        /// <summary>Gets/sets Size selected for backup, as of the last backup</summary>
        public Nullable<long> SelectedSize { get; set; }

        /// <summary>Gets/sets Files selected for backup, as of the last backup</summary>
        public Nullable<long> SelectedCount { get; set; }

        /// <summary>Gets/sets Size protected, as of the last backup</summary>
        public Nullable<long> ProtectedSize { get; set; }

        /// <summary>Gets/sets Size protected by the last backup</summary>
        public Nullable<long> ProtectedSizeLB { get; set; }

        /// <summary>Gets/sets Files protected by the last backup</summary>
        public Nullable<long> ProtectedCountLB { get; set; }

        /// <summary>Gets/sets Time of the last backup</summary>
        public Nullable<System.DateTime> LastBackupDate { get; set; }

        /// <summary>Gets/sets Status of the last backup (no table records it: null)</summary>
        public Nullable<int> LastBackupStatus { get; set; }

        /// <summary>Gets/sets Number of archives (no table records them: null)</summary>
        public Nullable<int> ArchiveCount { get; set; }

        /// <summary>Gets/sets Time of the last archive (no table records it: null)</summary>
        public Nullable<System.DateTime> LastArchiveDate { get; set; }

        /// <summary>Gets/sets Status of the last archive (no table records it: null)</summary>
        public Nullable<int> LastArchiveStatus { get; set; }

        /// <summary>Gets/sets The account's group mirrors its accounts</summary>
        public bool MirroringEnabled { get; set; }

        /// <summary>Gets/sets When the account's mirror last completed</summary>
        public Nullable<System.DateTime> LastMirrorDate { get; set; }

        /// <summary>Gets/sets Address of the account's mirror server</summary>
        public string MirrorServer { get; set; }

        /// <summary>Gets/sets Port of the account's mirror server</summary>
        public Nullable<int> MirrorServerPort { get; set; }

        /// <summary>Gets/sets The newest client version of the account's group</summary>
        public string ClientMaxVersion { get; set; }

        /// <summary>Gets/sets Short names of the account's plugins, comma separated</summary>
        public string Plugins { get; set; }
    }
}
