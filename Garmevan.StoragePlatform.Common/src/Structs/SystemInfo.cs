using System.Runtime.Serialization;

namespace Garmevan.StoragePlatform.Common.Structs
{
    /// <summary>
    /// What a server offers to its clients (GET /api/system/info): the names of its capabilities.
    /// </summary>
    [DataContract]
    public class SystemInfo
    {
        public SystemInfo(string[] capabilities)
        {
            Capabilities = capabilities;
        }

        [DataMember]
        public string[] Capabilities { get; set; }
    }
}
