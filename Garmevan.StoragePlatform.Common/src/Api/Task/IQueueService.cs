using Garmevan.StoragePlatform.Common.DataTransferObjects;
using Garmevan.StoragePlatform.Common.Enums;
using System.Collections.Generic;
using System;
using System.Linq;

namespace Garmevan.StoragePlatform.Common.api.Task
{
    using System.Threading.Tasks;

    /// <summary>
    /// The task type is passed as a string, so nothing checks it at compile time.
    /// </summary>
    public interface IQueueService
    {

        /// <summary>
        /// Send TaskQueue the type of task that needs to be run is further specified with the args param
        /// </summary>
        /// <param name="taskType">
        ///     Type of task as referenced in StorageServerTasks.cs
        /// </param>
        /// <param name="args">
        ///     Additional parameters that are required to execute the task
        /// </param>
        /// <param name="scheduledTime">
        ///     Time of day that the task should be executed
        /// </param>
        Task<string> QueueTask(string taskType,
            Dictionary<string, string> args,
            DateTime? scheduledTime = null,
            byte[] dataKey = null);

        /// <typeparam name="T">Target type to map the values from backend.</typeparam>
        Task<dtoTaskGet<T>> GetTasks<T>(string taskId) where T : struct;
    }

    public interface ISSQueueService : IQueueService
    {

        /// <summary>
        /// Completed tasks are returned unless the caller passes false.
        /// </summary>
        Task<IEnumerable<dtoTaskGet<StorageServerTasks>>> TaskQueue(bool includeCompleted = true);
    }
}
