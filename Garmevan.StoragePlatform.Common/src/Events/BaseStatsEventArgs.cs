/*
 * Shared storage statistics for account events. It holds backup count, on-disk and index sizes,
 * selected and protected totals, limits, brief sizes, a generation number and live backup dates.
 * ArchiveEventArgs and BackupEventArgs build on it.
 */
using System;
using System.Runtime.Serialization;

namespace Garmevan.StoragePlatform.Common.Events
{

    [Serializable]
    [DataContract]
    public class BaseStatsEventArgs : AccountBaseEventArgs
    {
        [DataMember]
        public int BackupCount { get; set; }

        [DataMember]
        public long OnDiskSize { get; set; }
        [DataMember]
        public long OnDiskSizeDup { get; set; }
        [DataMember]
        public long OnDiskCount { get; set; }
        [DataMember]
        public long OnDiskCountAll { get; set; }
        [DataMember]
        public long OnDiskCountDup { get; set; }
        [DataMember]
        public long IndexSize { get; set; }
        [DataMember]
        public long AgentFilesSize { get; set; }

        [DataMember]
        public long SelectedCount { get; set; }
        [DataMember]
        public long SelectedSize { get; set; }

        [DataMember]
        public long ProtectedSize { get; set; }
        [DataMember]
        public long ProtectedSizeAll { get; set; }
        [DataMember]
        public long ProtectedSizeDup { get; set; }

        [DataMember]
        public long AccountLimit { get; set; }
        [DataMember]
        public long HardLimit { get; set; }
        [DataMember]
        public long BriefSizeUnc { get; set; }
        [DataMember]
        public long BriefSizeOnDisk { get; set; }
        [DataMember]
        public int Generation { get; set; }
        /// <summary>
        /// Array that is null unless assigned, so readers must handle a missing list as well as an
        /// empty one.
        /// </summary>
        [DataMember]
        public DateTime[] LiveBackupDates { get; set; }

    }

}
