/*
 * Carries a restore's figures to the account server as a data contract. Only the members marked
 * DataMember are serialized, beside the fields it inherits from AccountBaseEventArgs.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Garmevan.StoragePlatform.Common.Events
{
    /// <summary>
    /// Event queued by a server job and sent to the account server (members as its senders fill them).
    /// </summary>
    [Serializable]
    [DataContract]
    public class RestoreEventArgs : AccountBaseEventArgs
    {
        [DataMember]
        public long BytesSentPerSec { get; set; }

        [DataMember]
        public string ClientAddress { get; set; }

        [DataMember]
        public long FilesSending { get; set; }

        [DataMember]
        public int RestoreType { get; set; }

        [DataMember]
        public bool RestoreCompleted { get; set; }

        [DataMember]
        public long SizeSending { get; set; }

        [DataMember]
        public string Message { get; set; }

        [DataMember]
        public string RestoreTypeDetail { get; set; }

        /// <summary>
        /// Declared as an IEnumerable, so whatever sequence the sender assigns is enumerated when
        /// the event is serialized.
        /// </summary>
        [DataMember]
        public IEnumerable<BackupClient.AnalysisInfo> AnalysisInfo { get; set; }

        [DataMember]
        public string UserAgent { get; set; }
    }
}
