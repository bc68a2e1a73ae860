/*
 * Describes a server's type, endpoint, identity, mirror user and optional pool and region as an
 * XML-RPC struct that tolerates missing members.
 */
using CookComputing.XmlRpc;

namespace Garmevan.StoragePlatform.Common.Structs
{
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class BaseServerProperties
    {
        public int ServerType { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
        public string ServerGuid { get; set; }
        public string MirrorUser { get; set; }
        public int? StoragePoolId { get; set; }
        public int? RegionId { get; set; }
    }
}
