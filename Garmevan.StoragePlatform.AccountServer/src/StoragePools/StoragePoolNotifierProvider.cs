namespace Garmevan.StoragePlatform.AccountServer.StoragePools
{
    /// <summary>Provides the notifiers of the storage pools. Registered with the account server's services; no caller uses a member of it.</summary>
    public class StoragePoolNotifierProvider
    {
    }
}
