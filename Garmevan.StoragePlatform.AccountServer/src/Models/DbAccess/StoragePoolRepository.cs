/*
 * Exposes the storage pool set through two queries, neither filtered by this class itself: the
 * whole set, and whatever the context's GetStoragePoolsForGroupFunc returns for a collection id.
 */
using System.Linq;

namespace Garmevan.StoragePlatform.AccountServer.Models.DbAccess
{
    /// <summary>Storage pools (the StoragePool set).</summary>
    public partial class StoragePoolRepository : DbRepository<StoragePools>, IStoragePoolRepository
    {
        /// <summary>Creates the repository over the context.</summary>
        public StoragePoolRepository(StoragePlatformEntities context) : base(context)
        {
        }

        /// <inheritdoc />
        public IQueryable<StoragePools> GetStoragePools()
        {
            return Set;
        }

        /// <inheritdoc />
        public IQueryable<StoragePools> GetStoragePoolsForCollection(int collectionId)
        {
            // The collection filtering lives entirely in the context function; this method only
            // forwards the id and hands back its query.
            return Context.GetStoragePoolsForGroupFunc(collectionId);
        }
    }
}
