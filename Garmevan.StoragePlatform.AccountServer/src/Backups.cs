using System;
using System.Collections.Generic;
using Garmevan.StoragePlatform.AccountServer.Models;
using NLog;

namespace Garmevan.StoragePlatform.AccountServer.Models
{
    /// <summary>
    /// Details of a backup
    /// </summary>
    public class Backups
    {
        /// <summary>Initializes a new instance of the <see cref="Backups"/> class.</summary>
        public Backups()
        {
            // Starts empty, so analysis rows can be added to a new backup record before it is
            // saved.
            this.Analysis = new HashSet<Analysis>();
        }

        /// <summary>
        /// Key of the backup trace row; declared long because trace rows grow far faster than group
        /// or account rows.
        /// </summary>
        public long BackupTraceId { get; set; }
    
        /// <summary>Gets/sets Primary key of backup server</summary>
        public int ServerId { get; set; }
    
        /// <summary>Gets/sets DateTime the log was uploaded to the server</summary>
        public System.DateTime LogDateTime { get; set; }
    
        /// <summary>Gets/sets Primary key of backup group</summary>
        public int GroupId { get; set; }
    
        /// <summary>Gets/sets Primary key of backup account</summary>
        public int AccountId { get; set; }
    
        /// <summary>Gets/sets IP address of client used in backup</summary>
        public string ClientAddress { get; set; }
    
        /// <summary>Gets/sets Client software version used in backup</summary>
        public string ClientVersion { get; set; }
    
        /// <summary>Gets/sets Client product type - HostBackup32, VirtualSrv, BackupM32, BackupMx, ProtectDesktop, ProtectServer</summary>
        public string ClientProductType { get; set; }
    
        /// <summary>
        /// Gets/sets VmInfo.OS vmWare guest operating system name (?) 
        /// <para> <c>vmxnet3</c>VirtualE1000, VirtualE1000e, <c>vmxnet3</c>, Vlance</para>
        /// </summary>        
        public string ClientVmInfoOS { get; set; }
    
        /// <summary>
        /// Gets/sets Total time for preparing the snapshot contiaining the processed existing files (seconds)
        /// <para>Only in log: <c>BackupPrepareTime</c></para>
        /// </summary>        
        public Nullable<long> BackupPrepareTime { get; set; }
    
        /// <summary>
        /// Gets/sets Total size of files selected for backup (bytes)
        /// <para>Only in log: <c>SelectedSize</c></para>
        /// </summary>        
        public Nullable<long> SelectedSize { get; set; }
    
        /// <summary>
        /// Gets/sets Total number of files selected for backup (count)
        /// <para>Only in log: <c>SelectedCount</c></para>
        /// </summary>        
        public Nullable<long> SelectedCount { get; set; }
    
        /// <summary>
        /// Gets/sets Number of new files uploaded (count)
        /// <para>Only in log: <c>NewFileCountLB</c></para>
        /// </summary>        
        public Nullable<long> NewFileCountLB { get; set; }
    
        /// <summary>
        /// Gets/sets Bytes uploaded, after compression but before encryption (bytes)
        /// <para>Only in log: <c>TotReceivedSizeCompLB</c></para>
        /// </summary>        
        public Nullable<long> TotReceivedSizeCompLB { get; set; }
    
        /// <summary>Gets/sets Attempts during this backup session</summary>
        public Nullable<long> BackupAttemptsLB { get; set; }
    
        /// <summary>Gets/sets OnDiskCount - count of existing (?) files on server after backup. Only in log: <c>BackupCount</c></summary>
        public Nullable<long> BackupCount { get; set; }
    
        /// <summary>
        /// Gets/sets Account limit for group (MB)
        /// <para>Only in log: <c>AccountLimit</c></para>
        /// </summary>        
        public Nullable<long> AccountLimit { get; set; }
    
        /// <summary>
        /// Gets/sets Bits (or Bytes?) per second transfered during backup (bits or bytes per second)
        /// <para>Only in log: <c>BytesRecvPerSec</c></para>
        /// </summary>        
        public Nullable<long> BytesRecvPerSec { get; set; }
    
        /// <summary>
        /// Gets/sets Total number of files protected by this backup (count)
        /// <para>Only in log: <c>ProtectedCountLB</c></para>
        /// </summary>        
        public Nullable<long> ProtectedCountLB { get; set; }
    
        /// <summary>
        /// Gets/sets Time of this backup session
        /// <para>Only in log: <c>BackupTime</c></para>
        /// </summary>        
        public System.DateTime BackupTime { get; set; }
    
        /// <summary>
        /// Gets/sets Size of filelist segment (bytes)
        /// <para>Only in log: <c>IndexFileComp</c></para>
        /// </summary>        
        public Nullable<long> IndexFileComp { get; set; }
    
        /// <summary>
        /// Gets/sets HardLimit limit for account (MB)
        /// <para>Only in log: <c>HardLimit</c></para>
        /// </summary>        
        public Nullable<long> HardLimit { get; set; }
    
        /// <summary>
        /// Gets/sets Total bytes protected by this backup (bytes)
        /// <para>Only in log: <c>ProtectedSizeLB</c></para>
        /// </summary>        
        public Nullable<long> ProtectedSizeLB { get; set; }
    
        /// <summary>Gets/sets Backup type - Backup=0, Mirrored=1, Trial=2, Synthetic=3</summary>
        public Nullable<int> BackupType { get; set; }
    
        /// <summary>Gets/sets ProtectedSize - Total bytes protected by this backup after backup completed(bytes)</summary>
        public Nullable<long> ProtectedSizeAll { get; set; }
    
        /// <summary>
        /// Gets/sets TotalCount - on disk count
        /// <para>count of files on server after backup</para>
        /// </summary>        
        public Nullable<long> OnDiskCountAll { get; set; }
    
        /// <summary>
        /// Gets/sets Total file size of existing backup (not including deletes in this backup) (bytes)
        /// <para>count of existing files on server</para>
        /// </summary>        
        public Nullable<long> OnDiskSize { get; set; }
    
        /// <summary>Gets/sets Total size of filelist segments (bytes)</summary>
        public Nullable<long> IndexSize { get; set; }

        #region "manual additions"

        /// <summary>Nav property for Analysis features</summary>
        public virtual ICollection<Analysis> Analysis { get; set; }

        #endregion

    }
}
