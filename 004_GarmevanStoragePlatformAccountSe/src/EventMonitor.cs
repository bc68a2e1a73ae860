using Garmevan.StoragePlatform.AccountServer.Interfaces;

namespace Garmevan.StoragePlatform.AccountServer
{
    /// <summary>Watches the account server's event queue.</summary>
    public class EventMonitor : IEventMonitor
    {
    }
}
