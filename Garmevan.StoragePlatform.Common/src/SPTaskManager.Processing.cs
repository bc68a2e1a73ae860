using System;
using System.Collections.Generic;
using System.IO;
using Garmevan.StoragePlatform.Common.Structs;
using Renvinex.Utilities.FileSystem;
using TaskStatus = Garmevan.StoragePlatform.Common.Enums.TaskStatus;

namespace Garmevan.StoragePlatform.Common
{
    /// <summary>
    /// The steps of <see cref="CheckTaskQueue{T}"/> that each server fills with its own tasks.
    /// </summary>
    public partial class SPTaskManager
    {
        /// <summary>
        /// Called for a task whose schedule lies in the future, so that a server can show it as
        /// queued; queuedActivity is created on first use.
        /// </summary>
        protected virtual void PreProcessTask<T>(FileInformation file, T task, ref Dictionary<string, ActivityItem> queuedActivity) where T : struct, IConvertible
        {
        }

        /// <summary>
        /// Checks and completes the parameters of a task that is due; false skips the task this pass,
        /// and with deleteTaskFile set the task is given up and moved to the completed tasks.
        /// </summary>
        protected virtual bool ProcessTaskParams<T>(T task, FileStream taskFile, FileInformation file, ref Dictionary<string, string> taskParams, out bool deleteTaskFile) where T : struct, IConvertible
        {
            deleteTaskFile = false;
            return true;
        }

        /// <summary>
        /// Runs a task that is due. A server runs its own tasks; a task that no server part runs is
        /// moved to the completed tasks as invalid.
        /// </summary>
        protected virtual void ProcessTask<T>(T task, FileStream taskFile, FileInformation file, string fileContent, Dictionary<string, string> taskParams) where T : struct, IConvertible
        {
            Logger.Error("No task {0} runs on this server ({1})", task, file.Name);
            taskParams["Status"] = TaskStatus.Invalid.ToString();
            RemoveTaskFile(taskFile, taskParams, true);
        }

        /// <summary>
        /// Called after each pass over the queue with the queued tasks that
        /// <see cref="PreProcessTask{T}"/> collected (null when none).
        /// </summary>
        protected virtual void PostProcessTasks(Dictionary<string, ActivityItem> queuedActivity)
        {
        }
    }
}
