namespace Garmevan.StoragePlatform.AccountServer.StoragePools
{
    /// <summary>Manages the storage pools. Registered with the account server's services; no caller uses a member of it.</summary>
    public interface IStoragePoolManager
    {
    }
}
