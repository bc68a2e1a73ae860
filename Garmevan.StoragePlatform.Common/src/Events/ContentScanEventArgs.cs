/*
 * Carries one content scan's outcome as a serializable event payload: scan date and type, the
 * account, counts of files scanned and malware detected, a result string, and two flags about
 * existing table entries.
 */
using System;
using System.Runtime.Serialization;
using Garmevan.StoragePlatform.Common.Enums;

namespace Garmevan.StoragePlatform.Common.Events
{
    [Serializable]
    [DataContract]
    public class ContentScanEventArgs : BaseEventArgs
    {
        [DataMember]
        public DateTime ScanDate;
        /// <summary>
        /// Declared here as fields because this type derives from BaseEventArgs rather than
        /// AccountBaseEventArgs.
        /// </summary>
        [DataMember]
        public int? AccountId;
        [DataMember]
        public string AccountGuid;
        [DataMember]
        public ContentScanType ScanType;
        [DataMember]
        public int FilesScanned;
        [DataMember]
        public int MalwareDetected;
        [DataMember]
        public string Result;
        /// <summary>
        /// The only auto-property here; DataMember serializes it the same as the fields around it.
        /// </summary>
        [DataMember]
        public bool UpdateExistingTableEntries { get; set; }
        [DataMember]
        public bool WipeExistingTableEntries;
    }
}
