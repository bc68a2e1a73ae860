/*
 * Carries a backup group as it is read back. It has most of the settings that dtoBackupGroupCreate
 * and dtoBackupGroupUpdate take, plus values that neither of them takes: creation and change
 * stamps, path and level names, certificate and retention flags, a user limit, and the storage
 * pool name and server address.
 */
using System;
using Garmevan.StoragePlatform.AccountServer.DataAccess.Enums;
using Garmevan.StoragePlatform.Common.Enums;

namespace Garmevan.StoragePlatform.AccountServer.DataTransferObjects
{
    /// <summary>A backup group or collection (api/backup/Groups).</summary>
    public class dtoBackupGroupGet
    {
        public string AccountManager { get; set; }
        public AutoUpdateMode? AutoUpdate { get; set; }
        public int? BackupServerId { get; set; }
        public bool BakReferEnabled { get; set; }
        public bool Cert { get; set; }
        public string ClientMaxVersion { get; set; }
        /// <summary>
        /// CompanyGroupId is nullable and appears in neither the create body nor the update body.
        /// </summary>
        public int? CompanyGroupId { get; set; }
        public DateTime CreatedOn { get; set; }
        public int DefaultLimitMB { get; set; }
        public bool Disabled { get; set; }
        public DateTime? DisableDate { get; set; }
        public string ExternalRef { get; set; }
        /// <summary>
        /// The group's Guid is exposed here as GroupGuid, but as Guid in dtoBackupGroupCreate.
        /// </summary>
        public Guid GroupGuid { get; set; }
        public string GroupKey { get; set; }
        /// <summary>
        /// GroupLevel is a string, where the create and update bodies take a nullable LevelId
        /// instead.
        /// </summary>
        public string GroupLevel { get; set; }
        public string GroupPath { get; set; }
        public GroupType GroupType { get; set; }
        public bool HsmEnabled { get; set; }
        public int Id { get; set; }
        public int MaxSizeGB { get; set; }
        public int MaxUsers { get; set; }
        public bool MirroringEnabled { get; set; }
        public int? MirrorPriority { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public string Name { get; set; }
        public string NotificationEmails { get; set; }
        public string NotificationEmailsSender { get; set; }
        public string NotifyMessage1 { get; set; }
        public string NotifyMessage2 { get; set; }
        public string NotifyMessage3 { get; set; }
        public NotifyType? NotifyType { get; set; }
        public int OverSpill { get; set; }
        public int? ParentId { get; set; }
        public bool RestoreFromMirrorEnabled { get; set; }
        public bool RetentionEnabled { get; set; }
        public int RollupCount { get; set; }
        public int? RollupCountOnMirror { get; set; }
        public bool RollupMonthly { get; set; }
        public int? RollupWindowMax { get; set; }
        public int? RollupWindowMin { get; set; }
        public bool SearchCert { get; set; }
        public SisBehaviour? SisBehaviour { get; set; }
        public int? SmallFileThreshold { get; set; }
        /// <summary>
        /// StoragePool is a string next to the nullable StoragePoolId, and StorageServerIp and
        /// StorageServerPort appear only in this read shape.
        /// </summary>
        public string StoragePool { get; set; }
        public int? StoragePoolId { get; set; }
        public string StorageServerIp { get; set; }
        public int? StorageServerPort { get; set; }
    }
}
