/*
 * Gathers the settings a new backup group or collection starts with: its placement (parent,
 * server, storage pool, level, product), its limits, mirroring and rollup rules, and its
 * notification texts. Optional settings are nullable, and the rest always hold a value.
 */
using System;
using Garmevan.StoragePlatform.AccountServer.DataAccess.Enums;
using Garmevan.StoragePlatform.Common.Enums;

namespace Garmevan.StoragePlatform.AccountServer.DataTransferObjects
{
    /// <summary>A backup group or collection to create (api/backup/Groups).</summary>
    public class dtoBackupGroupCreate
    {
        public string AccountManager { get; set; }
        public AutoUpdateMode? AutoUpdate { get; set; }
        public int? BackupServerId { get; set; }
        public bool BakReferEnabled { get; set; }
        public int DefaultLimitMB { get; set; }
        public DateTime? DisableDate { get; set; }
        public string ExternalRef { get; set; }
        public string GroupKey { get; set; }
        /// <summary>
        /// GroupType is a non-nullable enum, so a body that omits it still carries the enum's
        /// default member.
        /// </summary>
        public GroupType GroupType { get; set; }
        /// <summary>
        /// Guid is a struct and always holds a value, while dtoBackupGroupGet exposes a Guid under
        /// the name GroupGuid, so mapping code must pair the two names.
        /// </summary>
        public Guid Guid { get; set; }
        public bool HsmEnabled { get; set; }
        public int Id { get; set; }
        public int? LevelId { get; set; }
        public int MaxSizeGB { get; set; }
        public bool MirroringEnabled { get; set; }
        public string Name { get; set; }
        public string NotificationEmails { get; set; }
        public string NotificationEmailsSender { get; set; }
        public string NotifyMessage1 { get; set; }
        public string NotifyMessage2 { get; set; }
        public string NotifyMessage3 { get; set; }
        public NotifyType? NotifyType { get; set; }
        public int OverSpill { get; set; }
        public int? ParentId { get; set; }
        public int? ProductId { get; set; }
        public bool RestoreFromMirrorEnabled { get; set; }
        public int RollupCount { get; set; }
        public int? RollupCountOnMirror { get; set; }
        public bool RollupMonthly { get; set; }
        /// <summary>
        /// RollupWindowMax and RollupWindowMin are both nullable, so either bound can be given
        /// alone.
        /// </summary>
        public int? RollupWindowMax { get; set; }
        public int? RollupWindowMin { get; set; }
        public SisBehaviour? SisBehaviour { get; set; }
        public int? SmallFileThreshold { get; set; }
        public int? StoragePoolId { get; set; }
    }
}
