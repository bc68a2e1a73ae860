using System;
using System.Linq;
using System.Collections.Generic;
using Garmevan.StoragePlatform.AccountServer.Models;
using NLog;

namespace Garmevan.StoragePlatform.AccountServer.Models
{
    /// <summary>
    /// Represents a Backup Group, may be a Host, Template or Group, based on GroupType.
    /// Host GroupTypeId = 1
    /// Template GourpTypeId = 2
    /// Backup Group GroupTypeId = 3
    /// </summary>
    public class BackupGroups
    {
        /// <summary>
        /// Creates a new instance of the <see cref="BackupGroups"/>class.
        /// </summary>
        public BackupGroups()
        {
            // All four navigation collections start empty rather than null, so code can add to or
            // enumerate them on a new group before it is saved or loaded.
            BackupAccount = new HashSet<BackupAccounts>();
            BackupGroupPlugin = new HashSet<BackupGroupPlugins>();
            this.BackupGroupStoragePools = new HashSet<BackupGroupStoragePools>();
            this.AccessUserRoles = new HashSet<AccessUserRoles>();
        }

        /// <summary>Gets/sets primary key of group</summary>
        public int Id { get; set; }
        
        
        /// <summary>
        /// Display name of the group; the paths view builds GroupPath from these names, so renaming
        /// a group changes the path of every group beneath it.
        /// </summary>
        public string Name { get; set; }
    
        /// <summary>
        /// Gets/sets Type (Host, Template,Group)
        /// </summary>        
        public int GroupType { get; set; }
    
        /// <summary>
        /// Gets/sets Group Id of parent group that this group is derived from
        /// </summary>        
        public Nullable<int> ParentId { get; set; }
    
        /// <summary>
        /// Gets/sets primary key of backup server that logs write to
        /// </summary>        
        public Nullable<int> BackupServerId { get; set; }
    
        /// <summary>
        /// Gets/sets primary key of backup server that new accounts are added to
        /// </summary>        
        public Nullable<int> NewBackupServerId { get; set; }
    
        /// <summary>
        /// Gets/sets GUID that devices in the backup set use to authenticate with a backup server. Legacy. 
        /// </summary>        
        public string GroupKey { get; set; }
    
        /// <summary>
        /// Gets/sets GUID used on the admin device to authenticate with the backup server
        /// </summary>        
        public string AdminKey { get; set; }
    
        /// <summary>
        /// Gets/sets HARD LIMIT on max backup sets or boxes
        /// </summary>        
        public int MaxUsers { get; set; }
    
        /// <summary>
        /// Gets/sets HARD LIMIT on space avaliable in MB
        /// </summary>        
        public int MaxSize { get; set; }
    
        /// <summary>
        /// Gets/sets OVERSPILL limit in % conveyed to client BackupManager
        /// </summary>        
        public int OverSpill { get; set; }
    
        /// <summary>
        /// Gets/sets DemoCount
        /// </summary>        
        public bool Demo { get; set; }
    
        /// <summary>
        /// Gets/sets Disabled from generating backups
        /// </summary>        
        public bool Disabled { get; set; }
    
        /// <summary>
        /// Gets/sets Date group was disabled
        /// </summary>        
        public Nullable<System.DateTime> DisableDate { get; set; }
    
        /// <summary>
        /// Gets/sets If MaxSize is -1 and max user limit is reached
        /// </summary>        
        public Nullable<int> LasteStorageServerId { get; set; }
    
        /// <summary>
        /// Gets/sets Group Max Account space=DefaultLimit*(MaxSize*(OverSpill/100)/MaxUsers)
        /// </summary>        
        public int DefaultLimit { get; set; }
    
        /// <summary>Deprecated in the Client Protection Suite</summary>
        public bool ForceAdvert { get; set; }
    
        /// <summary>
        /// Gets/sets Notification settings, Key to NotificationType 0=nothing, Not set=unchecked, Set=checked
        /// <para>Bit 0 -Backup sites should email Report</para>
        /// <para>Bit 1 -Users are prompted to save logs</para>
        /// <para>Bit 2 -Users are prompted to send logs</para>
        /// <para>Bit 3 -Users are prompted to save logs for remote</para>
        /// <para>Bit 4 -Sites send logs to server</para>
        /// <para>Bit 5 -Sites prompted for content for error report</para>
        /// <para>Bit 6 -Sites prompted for content for remote</para>
        /// <para>Bit 7 -Sites are prompted to email report</para>
        /// <para>Bit 8 -Backup Complete</para>
        /// <para>Bit 9 -Device details can be saved</para>
        /// <para>Bit 10 -Delete data within 30 days of user deleteing account</para>
        /// </summary>        
        public Nullable<int> NotifyType { get; set; }
    
        /// <summary>
        /// Gets/sets Minimum hours before devices reporting in - rollup after
        /// </summary>        
        public Nullable<int> RollupWindowMin { get; set; }
    
        /// <summary>
        /// Gets/sets Maximum hours before devices reporting in - rollup after
        /// </summary>        
        public Nullable<int> RollupWindowMax { get; set; }
    
        /// <summary>
        /// Gets/sets Rollup monthly or daily
        /// </summary>        
        public bool RollupMonthly { get; set; }
    
        /// <summary>
        /// Gets/sets Maximum number of rollups stored per device
        /// </summary>        
        public int RollupCount { get; set; }
    
        /// <summary>
        /// Gets/sets Minimum number of rollups stored on a mirror
        /// </summary>        
        public Nullable<int> RollupCountOnMirror { get; set; }
    
        /// <summary>
        /// Gets/sets Default account manager for devices in group who do not have one set.
        /// Used by client in advertising screens
        /// </summary>        
        public string AccountManager { get; set; }
    
        /// <summary>
        /// Gets/sets Number of days to disable new accounts after last log update
        /// </summary>        
        public Nullable<int> DisableAccountAfter { get; set; }
    
        /// <summary>
        /// Gets/sets Number of days to delete data for disabled new accounts after last log update
        /// </summary>        
        public Nullable<int> DeleteAccountAfter { get; set; }
    
        /// <summary>
        /// Gets/sets allow mirroring snapshot databases and data
        /// </summary>        
        public bool MirroringEnabled { get; set; }
    
        /// <summary>
        /// Gets/sets The mirror servers to attempt to mirror to asynchronously in order of preference
        /// </summary>        
        public Nullable<int> MirrorPriority { get; set; }
    
        /// <summary>
        /// Gets/sets restore missing files from onsite mirror, 0=none, 1=size only, 2=digital or crypt digital checksum, 3=checksum
        /// </summary>        
        public bool RestoreFromMirrorEnabled { get; set; }
    
        /// <summary>
        /// Gets/sets AutoUpdate production tier, 0=NoUpdates, 1=Dev, 2=Beta, 3=Production
        /// </summary>        
        public Nullable<int> AutoUpdate { get; set; }
    
        /// <summary>
        /// Gets/sets auto storage tier based on file last accessed date
        /// </summary>        
        public bool HSMEnabled { get; set; }
    
        /// <summary>
        /// Gets/sets Reference a device in this group for template push/register
        /// </summary>        
        public bool BakReferEnabled { get; set; }
    
        /// <summary>
        /// Gets/sets The date that the record was created
        /// </summary>        
        public System.DateTime CreatedOn { get; set; }
    
        /// <summary>
        /// Gets/sets The date that the record was last modified
        /// </summary>        
        public Nullable<System.DateTime> ModifiedOn { get; set; }
    
        /// <summary>
        /// Gets/sets Retrieves the userName which was used to modify the Rate
        /// </summary>        
        public string ModifiedBy { get; set; }
    
        /// <summary>
        /// Gets/sets Gets or sets the deleted
        /// </summary>        
        public bool Deleted { get; set; }
    
        /// <summary>
        /// Gets/sets Base64 Certificate used to authenticate with the backup server, on client devices with Compliant DRM checksumming enabled
        /// </summary>        
        public string Cert { get; set; }
    
        /// <summary>
        /// Gets/sets Temporary CloudFile search cert. Used to provide legacy compliant internal deduplication.
        /// </summary>        
        public string SearchCert { get; set; }
    
        /// <summary>Gets/sets Comma delimited list of notify emails</summary>
        public string NotificationEmails { get; set; }
    
        /// <summary>
        /// Gets/sets can be set to a fixed value so notification email does not appear to be send from the default sender
        /// <para>Field: NotificationEmailsSender</para>
        /// </summary>        
        public string NotificationEmailsSender { get; set; }
    
        /// <summary>Gets/sets URL used by clients in advertising screens</summary>
        public string AdvertURL { get; set; }
    
        /// <summary>Gets/sets Working alerts message displayed on clients</summary>
        public string GroupMessage { get; set; }
    
        /// <summary>Gets/sets Message displaed in notification emails</summary>
        public string NotifyMessage1 { get; set; }
    
        /// <summary>Gets/sets Message displaed in notification emails</summary>
        public string NotifyMessage2 { get; set; }
    
        /// <summary>Gets/sets Message displaed in notification emails</summary>
        public string NotifyMessage3 { get; set; }

        /// <summary>Gets/sets Profiled settings</summary>
        public string ProfiledSettings { get; set; }

        /// <summary>
        /// Client version ceiling for devices in this group; stored as text, so any ordering
        /// between versions has to be done by the caller, not by this property.
        /// </summary>
        public string ClientMaxVersion { get; set; }

        #region "manual additions"

        /// <summary>Gets/sets SIS behaviour, Deduplication, Normalization, Enumeration and Search Level</summary>
        public Nullable<int> SisBehaviour { get; set; }

        /// <summary>Gets/sets Min size of file to be deduplicated</summary>
        public Nullable<int> SmallFileThreshold { get; set; }

        /// <summary>Gets/sets ID of storage pool</summary>
        public Nullable<int> StoragePoolId { get; set; }

        /// <summary>Gets/sets External Ref</summary>
        public string ExternalRef { get; set; }

        /// <summary>Gets/sets Groups Guid</summary>
        public Guid GroupGuid { get; set; }

        /// <summary>Gets/sets Retention enabled</summary>
        public bool RetentionEnabled { get; set; }

        /// <summary>Gets/sets Pointer to policy object in database</summary>
        public Nullable<int> RetentionPolicyId { get; set; }

        /// <summary>Gets/sets Group Level</summary>
        public Nullable<int> LevelId { get; set; }

        /// <summary>Gets/sets Group Product</summary>
        public Nullable<int> ProductId { get; set; }

        /// <summary>Gets/sets Companies Group</summary>
        public Nullable<int> CompanyGroupId { get; set; }

        /// <summary>BackupAccount navigation property</summary>
        public virtual ICollection<BackupAccounts> BackupAccount { get; set; }

        /// <summary>BackupGroupPlugin navigation property</summary>
        public virtual ICollection<BackupGroupPlugins> BackupGroupPlugin { get; set; }

        /// <summary>BackupGroupStoragePools navigation property</summary>
        public virtual ICollection<BackupGroupStoragePools> BackupGroupStoragePools { get; set; }

        /// <summary>Retention Policy navigation property</summary>
        public virtual RetentionPolicies RetentionPolicy { get; set; }
        
        /// <summary>Access Users navigation property</summary>
        public virtual ICollection<AccessUserRoles> AccessUserRoles { get; set; }
        #endregion
    }
}
