using Garmevan.StoragePlatform.Common.Interface;

namespace Garmevan.StoragePlatform.AccountServer.Interfaces
{
    /// <summary>The account server's update helper: its own updates, and those of the servers it knows.</summary>
    public interface IASUpdateHelper : ISPUpdateHelper
    {
        /// <summary>
        /// Tells the servers of <paramref name="idOrIpPortOrGuid"/> (a server id, ip:port or Guid, several separated by
        /// commas, or * for all; narrowed to the storage pool when one is given) to take the action ("update") with the
        /// update file of <paramref name="version"/>. Returns one line per server with its answer.
        /// </summary>
        string UpdateServers(string action, string version, string idOrIpPortOrGuid, string storagePool);
    }
}
