/*
 * Backup statistics event. It adds client details, the backup type as an int, prepare time,
 * transfer and patch counters, index sizes, saved-transfer totals and keys to the shared stats. It
 * can also embed the matching analysis event, and it always requests immediate processing.
 */
using System;
using System.Runtime.Serialization;

namespace Garmevan.StoragePlatform.Common.Events
{
    [Serializable]
    [DataContract]
    public class BackupEventArgs : BaseStatsEventArgs
    {
        [DataMember]
        public string ClientAddress { get; set; }
        [DataMember]
        public string ClientVersion { get; set; }
        [DataMember]
        public string ClientProductType { get; set; }
        [DataMember]
        public string ClientTitle { get; set; }
        [DataMember]
        public string ClientVmInfoProvider { get; set; }
        [DataMember]
        public string ClientVmInfoOS { get; set; }
        [DataMember]
        public string ClientVmInfoVersion { get; set; }
        /// <summary>
        /// BackupType is an int here, while BackupAnalysisEventArgs uses the BackupType enum, so
        /// converting between them needs a cast.
        /// </summary>
        [DataMember]
        public int BackupType { get; set; }

        /// <summary>
        /// Public field, not a property. It is still serialized because of DataMember, and it may
        /// be null when no analysis is attached.
        /// </summary>
        [DataMember]
        public BackupAnalysisEventArgs BackupAnalysisEvent;

        [DataMember]
        public TimeSpan BackupPrepareTime { get; set; }

        /// <summary>
        /// The LB-suffixed counters are independent longs that default to 0. Nothing in this class
        /// keeps them consistent with one another or with the base stats.
        /// </summary>
        [DataMember]
        public long NewFileCountLB { get; set; }
        [DataMember]
        public long PatchFileCountLB { get; set; }
        [DataMember]
        public long PatchBaseSizeLB { get; set; }
        [DataMember]
        public long PatchSizeLB { get; set; }
        [DataMember]
        public long PatchCompSizeLB { get; set; }

        [DataMember]
        public long PatchNewSizeLB { get; set; }
        [DataMember]
        public long NewFileSizeCompLB { get; set; }
        [DataMember]
        public long NewFileSizeUncLB { get; set; }
        [DataMember]
        public long TotReceivedSizeCompLB { get; set; }
        [DataMember]
        public long BackupAttemptsLB { get; set; }
        [DataMember]
        public long BytesRecvPerSec { get; set; }

        [DataMember]
        public DateTime BackupTime { get; set; }

        [DataMember]
        public long IndexFileBaseComp { get; set; }
        [DataMember]
        public long IndexFilePatchComp { get; set; }
        [DataMember]
        public long IndexFileComp { get; set; }

        [DataMember]
        public long ProtectedSizeLB { get; set; }
        [DataMember]
        public long ProtectedCountLB { get; set; }
        [DataMember]
        public long ProtectedFolderCountLB { get; set; }
        [DataMember]
        public long TransferSizeSaved { get; set; }
        [DataMember]
        public long TransferCountSaved { get; set; }
        [DataMember]
        public string DataKey { get; set; }
        [DataMember]
        public string UserKey { get; set; }
        [DataMember]
        public long SmallFileCountLB { get; set; }
        /// <summary>
        /// Constant true, so any value set or deserialized through the base setter is ignored.
        /// </summary>
        public override bool ProcessImmediately
        {
            get { return true; }
        }
    }
}
