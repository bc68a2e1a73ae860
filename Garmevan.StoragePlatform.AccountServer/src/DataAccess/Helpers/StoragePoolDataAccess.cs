using Garmevan.StoragePlatform.AccountServer.DataAccess.Interfaces;

namespace Garmevan.StoragePlatform.AccountServer.DataAccess.Helpers
{
    /// <summary>Data access of the storage pools (table StoragePool).</summary>
    public class StoragePoolDataAccess : IStoragePoolDataAccess
    {
    }
}
