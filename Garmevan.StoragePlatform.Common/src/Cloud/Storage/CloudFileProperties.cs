using System.Collections.Generic;
using System.Runtime.Serialization;
using Garmevan.StoragePlatform.Common.Enums;

namespace Garmevan.StoragePlatform.Common.Cloud.Storage
{
    /// <summary>
    /// Where a file that was moved to cloud storage now lies: its provider, its locations and its
    /// length (kept in the stub that replaces the file).
    /// </summary>
    [DataContract]
    public class CloudFileProperties
    {
        [DataMember]
        public string ProviderId { get; set; }

        [DataMember]
        public CloudProvider Provider { get; set; }

        [DataMember]
        public List<string> Locations { get; set; } = new List<string>();

        [DataMember]
        public long ContentLength { get; set; }
    }
}
