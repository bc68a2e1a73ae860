using CookComputing.XmlRpc;

namespace Garmevan.StoragePlatform.AccountServer.DataContract
{
    /// <summary>A storage server as the console lists it (service.GetStorageServers, GetStoragePoolServers).</summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class StorageServerInfo
    {
    }
}
