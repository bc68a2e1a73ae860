using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.Common;

using NLog;

namespace Garmevan.StoragePlatform.AccountServer
{
    /// <summary>The account server's event manager: the platform's event queue, logged under this class.</summary>
    public class EventManager : SPEventManager, IEventManager
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        protected override ILogger Logger => logger;
    }
}
