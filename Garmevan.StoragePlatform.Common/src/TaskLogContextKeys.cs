namespace Garmevan.StoragePlatform.Common
{
    /// <summary>
    /// The names of the log event properties that tell which account and task a log line is about.
    /// </summary>
    public static class TaskLogContextKeys
    {
        public const string Account = "Account";
        public const string AccountGuid = "AccountGuid";
        public const string AccountAndGuid = "AccountAndGuid";
        public const string Task = "Task";
        public const string TaskId = "TaskId";
    }
}
