/*
 * Backup analysis result with the backup date and type, transfer and selection totals, and the
 * feature IDs and feature statistics. Whether it is processed immediately depends on the backup
 * type.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Garmevan.StoragePlatform.Common.Enums;
using static Garmevan.StoragePlatform.Indexing.BackupLayoutDetail;

namespace Garmevan.StoragePlatform.Common.Events
{

    [Serializable]
    [DataContract]
    public class BackupAnalysisEventArgs : AnalysisBaseEventArgs
    {
        /// <summary>
        /// Passes false explicitly, but the ProcessImmediately override below ignores the stored
        /// flag.
        /// </summary>
        public BackupAnalysisEventArgs() : base(false) { }

        [DataMember]
        public DateTime BackupDate { get; set; }
        [DataMember]
        public BackupType BackupType { get; set; }
        [DataMember]
        public long TransferSize { get; set; }
        [DataMember]
        public long SelectedSize { get; set; }
        [DataMember]
        public IEnumerable<int> Features { get; set; }
        /// <summary>
        /// Feature resolves through the using static import of BackupLayoutDetail and is also
        /// registered as a KnownType on BaseEventArgs.
        /// </summary>
        [DataMember]
        public IEnumerable<Feature> FeatureStats { get; set; }
        [DataMember]
        public long SelectedCount { get; set; }

        /// <summary>
        /// Computed on every read: true only for SnapshotBackup and false for every other type,
        /// whatever value was set or deserialized.
        /// </summary>
        public override bool ProcessImmediately
        {
            get { return BackupType == BackupType.SnapshotBackup; }
        }
    }
}
