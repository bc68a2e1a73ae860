using System.Linq;

namespace Garmevan.StoragePlatform.AccountServer.Models.DbAccess
{
    /// <summary>Storage servers (the BackupServer set).</summary>
    public partial interface IBackupServerRepository : IDbRepository<BackupServers>
    {
        /// <summary>All storage servers that are not deleted.</summary>
        IQueryable<BackupServers> GetServers();

        /// <summary>The storage servers, not deleted, of the storage pools of the collection.</summary>
        IQueryable<BackupServers> GetServersForCollection(int collectionId);
    }
}
