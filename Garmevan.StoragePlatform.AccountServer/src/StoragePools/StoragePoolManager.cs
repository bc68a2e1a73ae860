namespace Garmevan.StoragePlatform.AccountServer.StoragePools
{
    /// <summary>Manages the storage pools.</summary>
    public class StoragePoolManager : IStoragePoolManager
    {
    }
}
