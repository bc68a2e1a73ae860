/*
 * Defines activity records in two shapes: LegacyActivityItem flattens an ActivityItem into string
 * and int fields with placeholder defaults, and Activity groups an array of them with
 * per-filesystem flags. dtoActivityItem is a separate data-contract form that adds the storage
 * server name and a numeric activity id.
 */
using System;
using System.Runtime.Serialization;
using Garmevan.StoragePlatform.Common.Enums;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.Common.Structs
{
    [Serializable]
    public struct LegacyActivityItem
    {
        public string mess { get; set; }
        public string position { get; set; }
        public int status { get; set; }
        public string total { get; set; }
        public string user { get; set; }
        public string guid { get; set; }
        public string id { get; set; }

        /// <summary>
        /// The : this() call zeroes every auto-property backing field first, which a struct
        /// constructor needs before it may assign through properties.
        /// </summary>
        public LegacyActivityItem(ActivityItem item, string accountName, bool legacy)
            : this()
        {
            // Example: AccountGuid "a1" and TaskFile "f.dat" give "a1:f.dat"; with no TaskFile the
            // guid is AccountGuid alone, and a null AccountGuid with a TaskFile gives ":f.dat".
            guid = item.TaskFile.IsNullOrEmpty() ? item.AccountGuid : (item.AccountGuid ?? string.Empty) + ":" + item.TaskFile;
            // With legacy set, any ActivityType ordered at or after CleanFromDisk is reported as
            // AccountMaintenance; otherwise the enum's own number is stored.
            status = (int)(legacy && item.ActivityType >= ActivityType.CleanFromDisk ? ActivityType.AccountMaintenance : item.ActivityType);
            mess = item.Message ?? String.Empty;
            total = item.Total.ToInvariantString();
            position = item.Position.ToInvariantString();
            user = accountName.IsNullOrEmpty() ? "UNKNOWN_UNKNOWN" : accountName;
            id = item.TaskId.ToInvariantString();
        }
    }
    [Serializable]
    public struct Activity
    {
        public string fs { get; set; }
        public int type { get; set; }
        public bool mirroring { get; set; }
        public bool rollupbusy { get; set; }
        public LegacyActivityItem[] ms { get; set; }
    }

    [Serializable]
    [DataContract]
    public class dtoActivityItem
    {
        [DataMember]
        public string StorageServer { get; set; }

        [DataMember]
        public Guid? TaskId { get; set; }

        [DataMember]
        public ActivityType ActivityType { get; set; }

        [DataMember]
        public string Message { get; set; }

        [DataMember]
        public long Position { get; set; }

        [DataMember]
        public long Total { get; set; }

        [DataMember]
        public string AccountGuid { get; set; }

        [DataMember]
        public int? AccountId { get; set; }

        [DataMember]
        public int? GroupId { get; set; }

        [DataMember]
        public string AccountName { get; set; }

        [DataMember]
        public string AccountGroup { get; set; }
        [DataMember]
        public int ActivityId { get; set; }
    }
}
