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
    public class ScanQueryResultEventArgs : AnalysisBaseEventArgs
    {
        public ScanQueryResultEventArgs(bool processImmediately = false) : base(processImmediately)
        {
        }

        [DataMember]
        public DateTime ScanDate { get; set; }

        [DataMember]
        public string QueryId { get; set; }

        [DataMember]
        public Enums.ScanQueryResultType ResultType { get; set; }

        [DataMember]
        public string Result { get; set; }
    }
}
