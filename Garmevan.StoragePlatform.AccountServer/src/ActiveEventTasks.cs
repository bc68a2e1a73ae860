using Garmevan.StoragePlatform.AccountServer.Interfaces;

namespace Garmevan.StoragePlatform.AccountServer
{
    /// <summary>The event tasks that run in the process.</summary>
    public class ActiveEventTasks : IActiveEventTasks
    {
    }
}
