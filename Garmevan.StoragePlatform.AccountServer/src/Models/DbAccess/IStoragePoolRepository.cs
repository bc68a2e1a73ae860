using System.Linq;

namespace Garmevan.StoragePlatform.AccountServer.Models.DbAccess
{
    /// <summary>Storage pools (the StoragePool set).</summary>
    public partial interface IStoragePoolRepository : IDbRepository<StoragePools>
    {
        /// <summary>All storage pools.</summary>
        IQueryable<StoragePools> GetStoragePools();

        /// <summary>The storage pools of the collection.</summary>
        IQueryable<StoragePools> GetStoragePoolsForCollection(int collectionId);
    }
}
