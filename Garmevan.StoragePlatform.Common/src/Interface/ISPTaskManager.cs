/*
 * Task queue contract, generic over a task enum. T must be a struct that implements IConvertible,
 * which every enum such as StorageServerTasks does. A queued task is identified by the Guid that
 * is returned.
 */
using Garmevan.StoragePlatform.Common.DataContracts;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Garmevan.StoragePlatform.Common.Interface
{
  public interface ISPTaskManager
  {
    /// <summary>
    /// includeCompleted defaults to true. Pass false to request the list without completed tasks.
    /// </summary>
    IEnumerable<TaskInfo<T>> GetTasks<T>(bool includeCompleted = true) where T : struct, IConvertible;

    TaskInfo<T> GetTask<T>(Guid taskId) where T : struct, IConvertible;

    void CheckTaskQueue<T>(CancellationToken cancellationToken, int waitBeforeStart = 0) where T : struct, IConvertible;

    /// <summary>
    /// scheduledTime is optional and null by default. The returned Guid is the id that
    /// GetTask&lt;T&gt; takes.
    /// </summary>
    Guid QueueTask<T>(T taskType, Dictionary<string, string> args, DateTime? scheduledTime = null) where T : struct, IConvertible;

    Guid QueueTaskOnRemoteServer(Garmevan.StoragePlatform.Common.Enums.StorageServerTasks task, string remoteServerIpPort, Dictionary<string, string> args);

    /// <summary>
    /// This overload names a task file and its parameters as strings. updateIfExists defaults to
    /// true.
    /// </summary>
    Guid QueueTask(
      string taskFileName,
      string taskParams,
      bool updateIfExists = true);

    void DeleteOldCompletedTasks();

    bool RemoveTaskFile(string fileName);
  }
}
