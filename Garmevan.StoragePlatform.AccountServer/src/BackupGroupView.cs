using System;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;

namespace Garmevan.StoragePlatform.AccountServer.Models
{
    /// <summary>
    /// Database view for Backup Groups with lots of information
    /// </summary>
    public class BackupGroupView
    {
        /// <summary>
        /// Creates a new instance of the <see cref="BackupGroupView"/>class.
        /// </summary>
        public BackupGroupView()
        {
            // Both collections start empty, so a view row built in code can be enumerated without
            // null checks before any related rows are loaded.
            Accounts = new HashSet<BackupAccountView>();
            GroupAudits = new HashSet<AuditBackupGroups>();
        }
    
        /// <summary>
        /// Gets/sets Property Id
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Gets/sets Group Name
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
        /// Gets/sets SIS behaviour, Deduplication, Normalization, Enumeration and Search Level - Valid Values: 0, 1, 2, 3, 4 - Valid Range: 0..4 - Default Values: 2 - Database Default: 0 -  
        /// <para>Value = 0 - Bit 0 - Single Instance File Deduplication</para>
        /// <para>Value = 1 - Bit 1 - Not Defined - No effect in Garmevan Client Server Software</para>
        /// <para>Value = 2 - Bit 2 - Omit ADS (Alternative Data Stream) and write directly to file</para>
        /// <para>Value = 3 - Bit 3 - Copy instead of Hard Link for Single Instance Deduplication within enumeration</para>
        /// <para>Value = 4 - Bit 4 - Searches for faster backups using FileList and Search Cert if available. Not compatible with OmitADS switch</para>
        /// </summary>        
        public Nullable<int> SisBehaviour { get; set; }
    
        /// <summary>Gets/sets Minimum Size of file to be deduplicated in MBs</summary>
        public Nullable<int> SmallFileThreshold { get; set; }
    
        /// <summary>Gets/sets ID of storage pool to write new data and rollups to</summary>
        public Nullable<int> StoragePoolId { get; set; }
    
        /// <summary>
        /// Gets/sets 
        /// <para>(Created by view)</para>
        /// </summary>        
        public string GroupPath { get; set; }
    
        /// <summary>
        /// Gets/sets (Storage Server IP Address with Port number, if available as Name {Address}:{Port})
        /// </summary>        
        public string StorageServerIp { get; set; }
    
        /// <summary>
        /// Gets/sets 
        /// <para>(Created by view)</para>
        /// </summary>        
        public Nullable<int> StorageServerPort { get; set; }
    
        /// <summary>Gets/sets Name of storage pool</summary>
        public string StoragePool { get; set; }
    
        /// <summary>
        /// Gets/sets 
        /// <para>(Created by view)</para>
        /// </summary>        
        public string Features { get; set; }

        /// <summary>
        /// Reference kept for an outside system; the view copies it unchanged from the group row.
        /// </summary>
        public string ExternalRef { get; set; }

        /// <summary>
        /// Stable identifier for the group that does not change when Id-based paths or parents
        /// change.
        /// </summary>
        public Guid GroupGuid { get; set; }

        /// <summary>
        /// Client version ceiling copied from the group, stored as text.
        /// </summary>
        public string ClientMaxVersion { get; set; }

        /// <summary>
        /// When true, RetentionPolicyId points to the policy applied to this group.
        /// </summary>
        public bool RetentionEnabled { get; set; }

        /// <summary>
        /// Key of the retention policy row; null when no policy is set.
        /// </summary>
        public Nullable<int> RetentionPolicyId { get; set; }

        /// <summary>
        /// Level of the group as text, unlike BackupGroups.LevelId, which holds a key.
        /// </summary>
        public string GroupLevel { get; set; }

        /// <summary>
        /// Key of the company group this group is placed under; null when it has none.
        /// </summary>
        public Nullable<int> CompanyGroupId { get; set; }

        /// <summary>
        /// Account view rows for this group; loaded lazily through the virtual property when
        /// proxies are enabled.
        /// </summary>
        public virtual ICollection<BackupAccountView> Accounts { get; set; }

        /// <summary>
        /// Audit rows recorded for this group, loaded the same lazy way as Accounts.
        /// </summary>
        public virtual ICollection<AuditBackupGroups> GroupAudits { get; set; }
    }
}
