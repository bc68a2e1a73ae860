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
    // Members used by the servers' code.
    CANCELED,
    COMPLETED,
    Complete,
    InProgress,
    STARTED,
    STARTING,
    TimedOut,
    Waiting
  }
}
