using System.Collections.Generic;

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
    }
}
