using System;

namespace Garmevan.StoragePlatform.AccountServer.Models
{
    /// <summary>
    /// An analysis of a backup or restore
    /// </summary>
    public class Analysis
    {
        /// <summary>Gets/sets Primary key</summary>
        public long Id { get; set; }

        /// <summary>Gets/sets Key of the account</summary>
        public int BackupAccountId { get; set; }

        /// <summary>Gets/sets Key of the backup trace</summary>
        public Nullable<long> BackupTraceId { get; set; }

        /// <summary>Gets/sets Key of the restore trace</summary>
        public Nullable<int> RestoreTraceId { get; set; }

        /// <summary>Gets/sets When the analysis was made</summary>
        public System.DateTime LogDateTime { get; set; }
    }
}
