using Garmevan.StoragePlatform.Common.Interface;

namespace Garmevan.StoragePlatform.AccountServer.Interfaces
{
    /// <summary>The account server's task queue (AccountServerTasks).</summary>
    public interface IASTaskManager : ISPTaskManager
    {
    }
}
