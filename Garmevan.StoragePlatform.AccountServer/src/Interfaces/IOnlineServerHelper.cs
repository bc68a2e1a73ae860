using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;

namespace Garmevan.StoragePlatform.AccountServer.Interfaces
{
    /// <summary>The servers the account server knows (table BackupServer): adding, moving and removing them.</summary>
    public interface IOnlineServerHelper
    {
        /// <summary>
        /// Records a server that the account server monitors. A server handed in with a one-time password (createKey)
        /// is not taken: that joining is not available here. Without a serverGuid the server is asked for its own.
        /// </summary>
        void AddServer(PresetServerType type, string serverName, int serverPort, string createKey, int? storagePoolId, CallContext callContext, string serverGuid = null);

        /// <summary>Removes the server of the type at the address; throws ApplicationException when there is none.</summary>
        void RemoveServer(PresetServerType type, string serverName, int serverPort);

        /// <summary>Moves the server to a new address.</summary>
        void OverrideServerIp(int serverId, string newIp, int newPort);

        /// <summary>Writes the name and address of the server of the info's Id.</summary>
        void UpdateStorageServer(AccountServer.DataContract.ServerInfo serverInfo);

        /// <summary>Asks each storage server for the servers it knows, records those not known yet, and records which answered (OnLine).</summary>
        void CheckForNewServers();
    }
}
