using CookComputing.XmlRpc;

namespace Garmevan.StoragePlatform.AccountServer.DataContract
{
    /// <summary>A storage server as the console lists it (service.GetStorageServers, GetStoragePoolServers).</summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class StorageServerInfo
    {
        /// <summary>Id of the server.</summary>
        public int id;

        /// <summary>Name of the server.</summary>
        public string name;

        /// <summary>GUID of the server.</summary>
        public string guid;

        /// <summary>Address of the server.</summary>
        public string ip;

        /// <summary>Port of the server.</summary>
        public int port;

        /// <summary>Whether the server was on line when last seen.</summary>
        public bool online;

        /// <summary>Size of its disks in bytes.</summary>
        public long diskSize;

        /// <summary>Free space in bytes.</summary>
        public long freeSpace;

        /// <summary>Whether the server takes no new accounts.</summary>
        public bool noNewAccounts;

        /// <summary>Id of its storage pool (0: none).</summary>
        public int storagePoolId;
    }
}
