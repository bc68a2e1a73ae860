/*
 * Queries storage servers and leaves out deleted ones; the queries stay unexecuted until the
 * caller enumerates them.
 */
using System.Linq;

namespace Garmevan.StoragePlatform.AccountServer.Models.DbAccess
{
    /// <summary>Storage servers (the BackupServer set).</summary>
    public partial class BackupServerRepository : DbRepository<BackupServers>, IBackupServerRepository
    {
        /// <summary>Creates the repository over the context.</summary>
        public BackupServerRepository(StoragePlatformEntities context) : base(context)
        {
        }

        /// <inheritdoc />
        public IQueryable<BackupServers> GetServers()
        {
            return Set.Where(s => !s.Deleted);
        }

        /// <inheritdoc />
        public IQueryable<BackupServers> GetServersForCollection(int collectionId)
        {
            // Pool keys are cast to int? so they compare with the nullable StoragePoolId; a server
            // with no pool never matches.
            var pools = Context.GetStoragePoolsForGroupFunc(collectionId).Select(p => (int?)p.Id);
            // Both parts compose into one database query.
            return Set.Where(s => !s.Deleted && pools.Contains(s.StoragePoolId));
        }
    }
}
