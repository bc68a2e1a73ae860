using System;
using System.Collections.Generic;
using Garmevan.StoragePlatform.AccountServer.Models;
using NLog;

namespace Garmevan.StoragePlatform.AccountServer.Models
{
    /// <summary>
    /// Details of a restore
    /// </summary>
    public class Restores
    {
        /// <summary>Initializes a new instance of the <see cref="Restores"/> class.</summary>
        public Restores()
        {
            // Starts empty, so analysis rows can be attached to a new restore record before it is
            // saved.
            this.Analysis = new HashSet<Analysis>();
        }

        /// <summary>
        /// Key of the restore trace row; an int, while Backups uses long for its trace key.
        /// </summary>
        public int RestoreTraceId { get; set; }
    
        /// <summary>Gets/sets Primary key of backup server</summary>
        public int ServerId { get; set; }
    
        /// <summary>Gets/sets Time that the log was uploaded to the server</summary>
        public System.DateTime LogDateTime { get; set; }
    
        /// <summary>Gets/sets Primary key of backup group</summary>
        public int GroupId { get; set; }
    
        /// <summary>Gets/sets Primary key of backup account</summary>
        public int AccountId { get; set; }
    
        /// <summary>Gets/sets IP address of client that restored a backup</summary>
        public string ClientAddress { get; set; }
    
        /// <summary>Gets/sets Total number of files restored</summary>
        public Nullable<long> FilesSending { get; set; }
    
        /// <summary>Gets/sets Total size of files restored</summary>
        public Nullable<long> SizeSending { get; set; }
    
        /// <summary>Gets/sets Restore is still in progress or complete</summary>
        public Nullable<bool> RestoreCompleted { get; set; }
    
        /// <summary>Gets/sets Network transfer rate in bits per second during restore</summary>
        public Nullable<long> BytesSentPerSec { get; set; }
    
        /// <summary>Gets/sets Restore type - Default=0; ByLogTrace=1; ByServerCert=2; ByFolder=3; WatchList=4; RestoreOld=5</summary>
        public Nullable<int> RestoreType { get; set; }
    
        /// <summary>Gets/sets Time reported upon restore completed</summary>
        public Nullable<long> Duration { get; set; }
    
        /// <summary>Gets/sets Filelist used in individual file restore</summary>
        public string RestoreTypeDetail { get; set; }

        #region "manual additions"

        /// <summary>Nav property for Analysis features</summary>
        public virtual ICollection<Analysis> Analysis { get; set; }

        #endregion

    }
}
