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
    public class PerformanceEventArgs : BaseEventArgs
    {
        [DataMember]
        public int MemCommittedSystemMB { get; set; }

        [DataMember]
        public int MemoryFreeMb { get; set; }

        [DataMember]
        public int DiskFreeSpaceGb { get; set; }
    }
}
