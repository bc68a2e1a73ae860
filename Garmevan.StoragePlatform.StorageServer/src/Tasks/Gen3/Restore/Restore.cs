namespace Garmevan.StoragePlatform.StorageServer.Tasks.Gen3.Restore
{
    /// <summary>
    /// A restore that a <see cref="RestoreAgent"/> runs for one index of a full system recovery;
    /// the agent adds up the data position and files sent of its sub-tasks and counts those done.
    /// </summary>
    public class Restore : BackgroundTaskGen3
    {
        /// <summary>True once the sub-task has finished its restore.</summary>
        public bool Done => IsTaskDone;
    }
}
