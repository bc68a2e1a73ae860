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
    public class HsmEventArgs : AccountBaseEventArgs
    {
        [DataMember]
        public long FileCount { get; set; }

        [DataMember]
        public long FullFilesComp { get; set; }

        [DataMember]
        public DateTime RollUpDate { get; set; }

        [DataMember]
        public bool TarEnabled { get; set; }

        [DataMember]
        public string Format { get; set; }

        [DataMember]
        public string Location { get; set; }

        [DataMember]
        public string MetaData { get; set; }
    }
}
