using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Interface;

namespace Garmevan.StoragePlatform.AccountServer
{
    /// <summary>The account server's task queue: the task files of AccountServerTasks in the task queue folder.</summary>
    public class ASTaskManager : SPTaskManager, IASTaskManager
    {
        /// <summary>Creates the task manager.</summary>
        public ASTaskManager(ISPServiceApiFactory spServiceApiFactory) : base(spServiceApiFactory)
        {
        }
    }
}
