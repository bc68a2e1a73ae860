using Garmevan.StoragePlatform.Common.Interface;

namespace Garmevan.StoragePlatform.AccountServer.Interfaces
{
    /// <summary>The account server's event manager: the platform's event queue.</summary>
    public interface IEventManager : ISPEventManager
    {
    }
}
