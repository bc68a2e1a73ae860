using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Interface;

namespace Garmevan.StoragePlatform.StorageServer.Interface
{
    /// <summary>The storage server's task queue (task files in SSSettings.TaskQueuePath).</summary>
    public interface ISSTaskManager : ISPTaskManager
    {
        /// <summary>
        /// Queues a task file for an account (a GUID or a CSV of GUIDs), or for no account; returns the task id.
        /// </summary>
        Guid QueueTask(StorageServerTasks task, string account = null, Dictionary<string, string> args = null, DateTime? scheduledTime = null, bool? addToBatch = null);

        /// <summary>Queues a task of an account in the account's own TaskQueue folder; returns the task id.</summary>
        Guid QueueTask(Enums.AccountTask task, string accountGuid, Dictionary<string, string> args);

        /// <summary>Stops the running tasks of an account, all of them or those of one type.</summary>
        void StopAllTasks(string accountGuid, StorageServerTasks? taskType);

        /// <summary>Runs a task on the long-running task scheduler.</summary>
        Task RunTaskAsync(Tasks.BackgroundTask task);

        void CleanupCanceledQueuedTask(string fileName, Dictionary<string, string> taskParams);
    }
}
