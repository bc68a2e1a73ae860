using System;

namespace Garmevan.StoragePlatform.AccountServer.Models
{
    /// <summary>
    /// A mirror copy of a backup account on another server
    /// </summary>
    public class BackupAccountMirrors
    {
        /// <summary>Gets/sets Primary key</summary>
        public int Id { get; set; }

        /// <summary>Gets/sets Key of the account</summary>
        public int BackupAccountId { get; set; }

        /// <summary>Gets/sets Key of the mirror server</summary>
        public int ServerId { get; set; }

        /// <summary>Gets/sets When the last mirror completed</summary>
        public Nullable<System.DateTime> MirrorCompleted { get; set; }
    }
}
