using System;
using System.Linq;
using System.Collections.Generic;
using Garmevan.StoragePlatform.AccountServer.Models;
using NLog;

namespace Garmevan.StoragePlatform.AccountServer.Models
{
    /// <summary>
    /// Represents a Backup Server
    /// </summary>
    public class BackupServers : Interfaces.IBackupServer
    {
        /// <summary>Instantiates a new <see cref="BackupServers"/>object.</summary>
        public BackupServers()
        {
            // Both collections start empty, so a new server can be given accounts or performance
            // rows before it is saved.
            Accounts = new HashSet<BackupAccounts>();
            Performance = new HashSet<TracePerformance>();
        }

        /// <summary>Gets/sets Primary key of server</summary>
        public int Id { get; set; }
    
        /// <summary>Gets/sets Name of server</summary>
        public string ServerName { get; set; }
    
        /// <summary>Gets/sets Primary Key of Server type</summary>
        public int ServerTypeId { get; set; }
    
        /// <summary>Gets/sets GUID of backup server - used by clients to address server</summary>
        public string ServerGuid { get; set; }
    
        /// <summary>Gets/sets Ip address</summary>
        public string IP { get; set; }
    
        /// <summary>Gets/sets Port number client backups uses to communicate with server</summary>
        public int Port { get; set; }
    
        /// <summary>Gets/sets Server is online</summary>
        public Nullable<bool> OnLine { get; set; }
    
        /// <summary>
        /// Gets/sets Total disk size of server in MB
        /// </summary>        
        public Nullable<long> DiskSize { get; set; }
    
        /// <summary>Gets/sets Disk Space Free in MB. Used for reporting only.</summary>
        public Nullable<long> FreeSpace { get; set; }
    
        /// <summary>Gets/sets Total count of files deduplicated on server</summary>
        public Nullable<long> OnDiskCount { get; set; }
    
        /// <summary>Gets/sets Total count of files on server</summary>
        public Nullable<long> OnDiskCountDup { get; set; }
    
        /// <summary>Gets/sets Total file size (MB) of server on unique existing backup (not including deletes in this backup)</summary>
        public Nullable<long> OnDiskSize { get; set; }
    
        /// <summary>Gets/sets Total size of files on server</summary>
        public Nullable<long> OnDiskSizeDup { get; set; }
    
        /// <summary>Gets/sets Total Size of files on server: FUTURE - Cloud storage size</summary>
        public Nullable<long> OnCloudSize { get; set; }
    
        /// <summary>Gets/sets Count of files on cloud server</summary>
        public Nullable<long> OnCloudCount { get; set; }
    
        /// <summary>Gets/sets Size of post backup protected data on unique account server in MB</summary>
        public Nullable<long> ProtectedSize { get; set; }
    
        /// <summary>Gets/sets Size of post backup protected data on unique account server in MB</summary>
        public Nullable<long> ProtectedSizeDup { get; set; }
    
        /// <summary>Gets/sets Id used to authenticate with a backup server</summary>
        public string CertId { get; set; }
    
        /// <summary>Gets/sets Prevent new accounts being created on this server</summary>
        public bool NoNewAccounts { get; set; }
    
        /// <summary>
        /// Gets/sets Indicates that the sql database is located on this backup server - duplicate of GroupsCache[CertId][accountId].AcceptDB
        /// <para>To keep separate databases separate, do not store other data for other applications on this server</para>
        /// </summary>        
        public bool AcceptDB { get; set; }
    
        /// <summary>Gets/sets Used to decrypt the database and other encrypted configuration data</summary>
        public string OldPassword { get; set; }
    
        /// <summary>Gets/sets GUID of backup server where duplicate copy of snapshot database and data is stored</summary>
        public string MirrorServer { get; set; }
    
        /// <summary>Gets/sets When the last asynchronous mirror was completed</summary>
        public Nullable<System.DateTime> MirrorCompleted { get; set; }
    
        /// <summary>Gets/sets Data sent during last asynchronous mirror</summary>
        public Nullable<long> MirrorDataSent { get; set; }
    
        /// <summary>Gets/sets Duration in seconds of last asynchronous mirror</summary>
        public Nullable<long> MirrorDuration { get; set; }
    
        /// <summary>Gets/sets Accounts mirrored during last asynchronous mirror</summary>
        public Nullable<long> MirrorAccounts { get; set; }
    
        /// <summary>Gets/sets The date that the record was created</summary>
        public System.DateTime CreatedOn { get; set; }
    
        /// <summary>Gets/sets The date that the record was last modified</summary>
        public Nullable<System.DateTime> ModifiedOn { get; set; }
    
        /// <summary>Gets/sets If Program deleted to be removed from database</summary>
        public bool Deleted { get; set; }

        /// <summary>Gets/sets Location of backup server - for redirecting clients to servers in nearest data centre</summary>
        public Nullable<int> RegionId { get; set; }

        #region "manual additions"

        /// <summary>Gets/sets Version to update, to if auto update is enabled</summary>
        public string UpdateVersion { get; set; }

        /// <summary>Gets/sets ID of storage pool</summary>
        public Nullable<int> StoragePoolId { get; set; }

        /// <summary>Gets/sets ServeArtifacts setting</summary>
        public Nullable<bool> ServeArtifacts { get; set; }

        /// <summary>Accounts navigation property</summary>
        public virtual ICollection<BackupAccounts> Accounts { get; set; }

        /// <summary>Backup performance navigation property</summary>
        public virtual ICollection<TracePerformance> Performance { get; set; }

        /// <summary>Server Type navigation property</summary>
        public virtual ServerTypes ServerType { get; set; }
        #endregion
    }
}
