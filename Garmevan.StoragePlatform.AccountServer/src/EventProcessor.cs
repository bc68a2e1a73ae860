using Garmevan.StoragePlatform.AccountServer.Interfaces;

namespace Garmevan.StoragePlatform.AccountServer
{
    /// <summary>Processes the events of the account server's event queue.</summary>
    public class EventProcessor : IEventProcessor
    {
    }
}
