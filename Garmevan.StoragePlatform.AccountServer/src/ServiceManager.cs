using Garmevan.StoragePlatform.AccountServer.Interfaces;

namespace Garmevan.StoragePlatform.AccountServer
{
    /// <summary>Manages the account server's services.</summary>
    public class ServiceManager : IServiceManager
    {
    }
}
