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
    public class MirrorSummaryEventArgs : BaseEventArgs
    {
        [DataMember]
        public long DataSent { get; set; }

        [DataMember]
        public bool MaxTimeReached { get; set; }

        [DataMember]
        public int Accounts { get; set; }

        [DataMember]
        public DateTime StartedTime { get; set; }

        [DataMember]
        public DateTime CompletedTime { get; set; }

        [DataMember]
        public DateTime? LastTried { get; set; }

        [DataMember]
        public string LastError { get; set; }

        [DataMember]
        public string MirrorServer { get; set; }

        [DataMember]
        public string MirrorServerGuid { get; set; }
    }
}
