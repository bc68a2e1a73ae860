using System;

namespace Garmevan.StoragePlatform.AccountServer.Models
{
    /// <summary>
    /// A backup account (a protected device or backup set)
    /// </summary>
    public class BackupAccounts
    {
        /// <summary>Gets/sets Primary key of the account</summary>
        public int Id { get; set; }

        /// <summary>Gets/sets GUID of the account, used by backup clients to authenticate</summary>
        public string Guid { get; set; }

        /// <summary>Gets/sets Name of the account</summary>
        public string AccountName { get; set; }

        /// <summary>Gets/sets Key of the group the account belongs to</summary>
        public int BackupGroupId { get; set; }

        /// <summary>Gets/sets Key of the storage server that holds the account</summary>
        public Nullable<int> BackupServerId { get; set; }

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

        /// <summary>Gets/sets The date that the record was last modified</summary>
        public Nullable<System.DateTime> ModifiedOn { get; set; }
    }
}
