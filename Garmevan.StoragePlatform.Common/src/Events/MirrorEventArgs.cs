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
    public class MirrorEventArgs : AccountBaseEventArgs
    {
        [DataMember]
        public long DataSent { get; set; }

        [DataMember]
        public long FilesSent { get; set; }

        [DataMember]
        public long FilesMissing { get; set; }

        [DataMember]
        public bool UpToDate { get; set; }

        [DataMember]
        public string MirrorGuid { get; set; }
    }
}
