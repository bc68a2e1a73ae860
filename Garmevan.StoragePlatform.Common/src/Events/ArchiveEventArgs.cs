/*
 * Archive statistics event that extends the shared stats with archive time, type and keys. It also
 * carries protected totals and a set of stub counters.
 */
using System;
using System.Runtime.Serialization;

namespace Garmevan.StoragePlatform.Common.Events
{

    [Serializable]
    [DataContract]
    public class ArchiveEventArgs : BaseStatsEventArgs
    {
        [DataMember]
        public DateTime ArchiveTime { get; set; }
        /// <summary>
        /// Unlike ArchiveAnalysisEventArgs, ArchiveType here is a raw int, not the ArchiveType
        /// enum, so values are not checked against that enum.
        /// </summary>
        [DataMember]
        public int ArchiveType { get; set; }
        [DataMember]
        public string DataKey { get; set; }
        [DataMember]
        public string UserKey { get; set; }

        [DataMember]
        public long IndexFileComp { get; set; }

        [DataMember]
        public long ProtectedSizeLB { get; set; }
        [DataMember]
        public long ProtectedCountLB { get; set; }
        [DataMember]
        public long ProtectedFolderCountLB { get; set; }

        /// <summary>
        /// Stub figures come in count and size pairs, one pair per category: all, old, offline,
        /// new, not-in-backup, modified and mismatch. A producer that fills a count should fill its
        /// matching size too.
        /// </summary>
        [DataMember]
        public long AllStubCount { get; set; }
        [DataMember]
        public long AllStubSize { get; set; }
        [DataMember]
        public long OldStubCount { get; set; }
        [DataMember]
        public long OldStubSize { get; set; }
        [DataMember]
        public long OfflineStubCount { get; set; }
        [DataMember]
        public long OfflineStubSize { get; set; }
        [DataMember]
        public long NewStubCount { get; set; }
        [DataMember]
        public long NewStubSize { get; set; }
        [DataMember]
        public long NotInBackupStubCount { get; set; }
        [DataMember]
        public long NotInBackupStubSize { get; set; }
        [DataMember]
        public long ModifiedStubCount { get; set; }
        [DataMember]
        public long ModifiedStubSize { get; set; }
        [DataMember]
        public long MismatchStubCount { get; set; }
        [DataMember]
        public long MismatchStubSize { get; set; }
    }
}
