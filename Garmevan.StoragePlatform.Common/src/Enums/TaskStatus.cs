namespace Garmevan.StoragePlatform.Common.Enums
{
  /// <summary>
  /// This shares its name with System.Threading.Tasks.TaskStatus, so qualify it wherever both
  /// namespaces are imported.
  /// </summary>
  public enum TaskStatus
  {
    Queued,
    Running,
    Completed,
    Terminated,
    Failed,
    Invalid,
    // Members used by the servers' code. A background task writes COMPLETED where the readers
    // (TaskInfo, the task queues) look for Completed: both names stand for one value.
    CANCELED,
    Complete,
    InProgress,
    STARTED,
    STARTING,
    TimedOut,
    Waiting,
    COMPLETED = Completed
  }
}
