using System;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.StorageServer.Interface;

namespace Garmevan.StoragePlatform.StorageServer
{
    /// <summary>Queues the roll-up of all accounts (RollupController) once a day or when one was asked for.</summary>
    public class RollupHelper : IRollupHelper
    {
        private readonly ISSTaskManager taskManager;

        public RollupHelper(ISSTaskManager taskManager)
        {
            this.taskManager = taskManager;
        }

        public void CheckToRollup()
        {
            if (SSGlobals.IsRollupActive)
            {
                return;
            }

            DateTime now = DateTime.UtcNow;
            TimeSpan start = SSGlobals.Settings.RollupScheduleStart;
            TimeSpan stop = SSGlobals.Settings.RollupScheduleStop;
            // Equal times mean no window; a stop before the start means the window crosses midnight.
            bool inWindow = start == stop ||
                            (start < stop ? now.TimeOfDay >= start && now.TimeOfDay < stop : now.TimeOfDay >= start || now.TimeOfDay < stop);
            if (!inWindow)
            {
                return;
            }

            if (SSGlobals.IsRollupCheckRequired || SSGlobals.Settings.LastRollupTime.Date < now.Date)
            {
                SSGlobals.IsRollupCheckRequired = false;
                SSGlobals.Settings.LastRollupTime = now;
                taskManager.QueueTask(StorageServerTasks.RollUp);
            }
        }
    }
}
