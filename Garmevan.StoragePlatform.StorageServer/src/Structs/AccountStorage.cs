/*
 * Defines a plain mutable record of account fields: identity, group and type strings, an active
 * flag, backup date and count, client version and features, and 64-bit size figures such as limit,
 * selected, protected, on-disk, footprint and exported totals. It has no logic, and every value is
 * set and read through public properties.
 */
using System;

namespace Garmevan.StoragePlatform.StorageServer.Structs
{
    public class AccountStorage
    {
        public string AccountGuid { get; set; }
        public string AccountName { get; set; }
        public string AccountGroup { get; set; }
        public string AccountType { get; set; }
        public bool Active { get; set; }
        public string SourceSSId { get; set; }
        public string HomeSSId { get; set; }
        public string MirrorUser { get; set; }
        /// <summary>
        /// Not nullable, so an unset value reads as DateTime.MinValue, unlike
        /// OnDiskFootprintTimestamp below, which is null when unset.
        /// </summary>
        public DateTime LastBackupDate { get; set; }
        public int BackupCount { get; set; }
        public string ClientVersion { get; set; }
        public string Features { get; set; }
        public long Limit { get; set; }
        public long SelectedSize { get; set; }
        public long ProtectedSizeLastBackup { get; set; }
        public long ProtectedSizeAllBackups { get; set; }
        public long OnDisk { get; set; }
        public long OnDiskFootprint { get; set; }
        public DateTime? OnDiskFootprintTimestamp { get; set; }
        public long HSMExportedSize { get; set; }
        public long HSMExportedCount { get; set; }
    }
}
