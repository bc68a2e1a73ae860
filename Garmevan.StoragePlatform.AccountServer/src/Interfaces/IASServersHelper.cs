using System.Collections.Generic;

using Garmevan.StoragePlatform.AccountServer.DataContract;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Structs;

namespace Garmevan.StoragePlatform.AccountServer.Interfaces
{
    /// <summary>The servers the account server knows (BackupServer).</summary>
    public interface IASServersHelper : ISPServersHelper
    {
        /// <summary>"ip:port" of each storage server.</summary>
        List<string> GetStorageServers();

        /// <summary>"ip:port" of each storage server in the storage pools of the group.</summary>
        List<string> GetStorageServers(int groupId);

        /// <summary>Each server: its type, address (Host is its IP) and port.</summary>
        List<BaseServerProperties> GetServers();

        /// <summary>Every server, this account server among them.</summary>
        List<ServerInfo> GetServerInfo();

        /// <summary>The servers of the type.</summary>
        List<ServerInfo> GetServerInfo(PresetServerType type);

        /// <summary>The storage servers (not deleted), with their space and state.</summary>
        List<StorageServerInfo> GetStorageServerInfo();

        /// <summary>The storage servers (not deleted) of the storage pool.</summary>
        List<StorageServerInfo> GetStorageServerInfo(int storagePoolId);
    }
}
