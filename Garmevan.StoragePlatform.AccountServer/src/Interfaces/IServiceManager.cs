namespace Garmevan.StoragePlatform.AccountServer.Interfaces
{
    /// <summary>Manages the account server's services. Registered with the account server's services; no caller uses a member of it.</summary>
    public interface IServiceManager
    {
    }
}
