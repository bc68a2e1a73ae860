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
    public class SisEventArgs : BaseEventArgs
    {
        [DataMember]
        public long OnDiskCount { get; set; }

        [DataMember]
        public long OnDiskCountDup { get; set; }

        [DataMember]
        public long OnDiskSize { get; set; }

        [DataMember]
        public long OnDiskSizeDup { get; set; }

        [DataMember]
        public long OnCloudCount { get; set; }

        [DataMember]
        public long OnCloudSize { get; set; }

        [DataMember]
        public long ProtectedSize { get; set; }

        [DataMember]
        public long ProtectedSizeDup { get; set; }
    }
}
