namespace Garmevan.StoragePlatform.AccountServer.Interfaces
{
    /// <summary>Processes the events of the account server's event queue. Registered with the account server's services; no caller uses a member of it.</summary>
    public interface IEventProcessor
    {
    }
}
