namespace Garmevan.StoragePlatform.AccountServer.Interfaces
{
    /// <summary>Watches the account server's event queue. Registered with the account server's services; no caller uses a member of it.</summary>
    public interface IEventMonitor
    {
    }
}
