using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Events;
using Garmevan.StoragePlatform.StorageServer.Interface;
using Garmevan.StoragePlatform.StorageServer.Tasks.Gen3.Backup;
using Renvinex.Utilities;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Streams;
using Renvinex.Utilities.Strings;
using Strings = Renvinex.Utilities.Strings;
using Settings = Renvinex.Utilities.Settings;
using FileSystem = Renvinex.Utilities.FileSystem;
using Garmevan.StoragePlatform.Common.Structs;
using SSResources = Garmevan.StoragePlatform.StorageServer.Properties.Resources;

namespace Garmevan.StoragePlatform.StorageServer.Tasks
{
    /// <summary>
    /// Special task that is called from the main program and not scheduled. This task is used to deal with "non-AccessPoint" specific tasks.
    /// </summary>
    public class BackgroundTask : Tasks.Base
    {
        private static readonly object activityLock = new object();
        /// <summary>
        /// This generator is shared by all tasks and used only under activityLock, because
        /// System.Random is not thread-safe.
        /// </summary>
        private static readonly System.Random rng = new System.Random();

        protected static readonly Version _minMawareEseVersion = new Version("20.11");
        /// <summary>
        /// Counter for how many files gets sent during backup
        /// </summary>
        public int FilesSent;

        /// <summary>
        /// Handle to the original task file
        /// </summary>
        private readonly FileStream taskFile;

        /// <summary>
        /// Message describing the state of the task
        /// </summary>
        protected string TaskMessage;

        /// <summary>
        /// Whether the task has finished
        /// </summary>
        protected bool isTaskDone;

        /// <summary>
        /// Collection of resumable files
        /// </summary>
        protected SortedList<string, long> resumableFiles;

        /// <summary>
        /// Collection of source files
        /// </summary>
        protected SortedList<string, System.IO.FileInfo> sourceFiles;

        /// <summary>
        /// List of task parameters
        /// </summary>
        protected Dictionary<string, string> taskParams;

        /// <summary>
        /// Total length of all the dat and index files
        /// </summary>
        private long? totalBackupIndexesSize;

        /// <summary>
        /// Status of the task
        /// </summary>
        protected TaskStatus Status { get; set; }

        /// <summary>
        /// Create a new task.
        /// </summary>
        protected BackgroundTask()
            : this(SSFactory.Instance)
        {
        }

        /// <summary>
        /// Create a new task.
        /// </summary>
        /// <param name="ssFactory">The SSFactory instance to use for this task.</param>
        protected BackgroundTask(ISSFactory ssFactory)
            : base(ssFactory)
        {
            activityType = ActivityType.BackgroundTask;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BackgroundTask" /> class.
        /// </summary>
        /// <param name="taskFile">The task file.</param>
        protected internal BackgroundTask(FileStream taskFile)
            : this(taskFile, SSFactory.Instance)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BackgroundTask" /> class.
        /// </summary>
        /// <param name="taskFile">The task file.</param>
        /// <param name="ssFactory">The SSFactory instance to use for this task.</param>
        protected internal BackgroundTask(FileStream taskFile, ISSFactory ssFactory)
            : base(ssFactory)
        {
            this.taskFile = taskFile;
            this.isTaskDone = false;
            // The whole task file is read as name/value lines, and keys are looked up
            // case-insensitively.
            string taskArgs = taskFile.ContentsAsString();

            try
            {
                this.taskParams = taskArgs.ToNameValueList(StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                throw new Exception(SSResources.Could_not_parse_task_parameters_from_task_file_x.FormatWith(taskFile));
            }

            ParseParams(this.taskParams);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BackgroundTask" /> class.
        /// </summary>
        /// <param name="taskParams">The runtime parameters of the task.</param>
        protected internal BackgroundTask(Dictionary<string, string> taskParams)
        {
            ParseParams(taskParams);
        }

        /// <summary>
        /// Initialises a task from a hashtable.
        /// </summary>
        /// <param name="parameters">The params.</param>
        private void ParseParams(Dictionary<string, string> parameters)
        {
            this.taskParams = parameters;

            string taskID;
            this.taskParams.TryGetValue("TaskID", out taskID);
            // A missing or invalid TaskID is replaced with this task's own ID and written back, so
            // later runs reuse the same ID.
            if (taskID.IsGuid())
            {
                this.taskID = Guid.Parse(this.taskParams["TaskID"]);
                this.PopulateLogContext(true);
            }
            else
            {
                this.taskParams["TaskID"] = this.taskID.ToInvariantString();
                UpdateTaskFile();
            }

            // Non-account task types don't have the parameters parsed below
            // This block exists to ensure that this function doesn't break as additional task types are created
            if (!SSTaskManager.MaintenanceTaskTypes.Contains(this.GetType()))
            {
                this.AccountDir = this.taskParams.GetValueOrDefault("AccountDir", this.AccountDir);
                // For account tasks AccountGuid is required, and the indexer throws if it is
                // absent. The first GUID in the list is the account worked on now.
                string[] taskAccounts = this.taskParams["AccountGuid"].Split(',');
                int numAccounts;
                string numAccountsStr;
                if (this.taskParams.TryGetValue("NumAccounts", out numAccountsStr))
                {
                    // NumAccounts keeps the original batch size. The list shrinks as accounts
                    // finish, which gives the progress prefix. For example, with NumAccounts 5 and
                    // 3 GUIDs left, the prefix is "Account 3 of 5: ".
                    numAccounts = Conversion.ToInt(numAccountsStr, 0);
                }
                else
                {
                    numAccounts = taskAccounts.Length;
                    this.taskParams.Add("NumAccounts", taskAccounts.Length.ToString());
                }

                if (numAccounts > 1)
                {
                    this.MessagePrefix = "Account " + (numAccounts - taskAccounts.Length + 1).ToString() + " of " + numAccounts.ToString() + ": ";
                }

                this.Initialise(taskAccounts[0]);
            }
        }

        /// <summary>
        /// Worker method.
        /// </summary>
        public override void Execute()
        {
            this.Status = TaskStatus.STARTED;

            base.Execute();
        }

        /// <summary>
        /// Total size of index and DAT files.
        /// </summary>
        public long TotalBackupIndexesSize
        {
            get
            {
                // Calculating the index and dat files can be expensive if there are a lot of files
                // Therefore we only calculate the size when we needed to process concurrent task limitations, and not during constructor.
                // We never recalculate the size once calculated.
                if (!totalBackupIndexesSize.HasValue)
                {
                    // This is computed once and cached for the life of the task, so it does not
                    // reflect later changes to the files.
                    totalBackupIndexesSize = GetTotalBackupIndexesSize(this.AccountDir);
                }
                return totalBackupIndexesSize.Value;
            }
        }

        /// <summary>
        /// Flag that indicates if the task has been finished.
        /// </summary>
        public bool IsTaskDone
        {
            get
            {
                return this.isTaskDone;
            }
        }

        protected override void SetThreadPriority()
        {
            Thread currentThread = Thread.CurrentThread;
            currentThread.CurrentCulture = Globals.ThreadCulture;
            currentThread.Priority = ThreadPriority.BelowNormal;
        }

        /// <summary>
        /// Usage note:
        /// <para>first call this function with removeFromQueue = false to initiate a clean shutdown.</para>
        /// <para>
        /// if Terminated is still true after N seconds, call this function with removeFromQueue = true to force a shutdown.
        /// </para>
        /// </summary>
        /// <param name="removeFromQueue">Delete the task or resume it later if the software terminates</param>
        public override void Terminate(bool removeFromQueue)
        {
            if (removeFromQueue)
            {
                this.Status = TaskStatus.CANCELED;
            }
            else if (this.taskParams != null)
            {
                // A clean termination counts as a failed attempt and is saved in the parameters so
                // the retry delay grows.
                int attempt = this.taskParams.GetValueOrDefault("Attempt", 0) + 1;
                this.taskParams["Attempt"] = attempt.ToInvariantString();
                this.taskParams["Message"] = SSResources.Terminated;
            }

            // The task is marked done only on a forced removal. A clean shutdown leaves the task
            // queued so it resumes later.
            this.isTaskDone = removeFromQueue;
            Terminated = true;
        }

        public override void Terminate(bool removeFromQueue, string reason)
        {
            if (!reason.IsNullOrEmpty())
            {
                this.TaskMessage = reason;
            }

            base.Terminate(removeFromQueue, reason);
        }

        /// <summary>
        /// Synchronise the status of the task to the task file
        /// </summary>
        protected void UpdateTaskFile()
        {
            if (this.taskFile != null)
            {
                //Syncronise task file
                this.taskFile.Position = 0;
                // The file is rewritten in place from position 0 and then truncated, so no tail of
                // a longer earlier version is left behind.
                this.taskFile.Write(this.taskParams.ToNameValueLines().ToSingleLine().ToUtf8());
                this.taskFile.SetLength(this.taskFile.Position);
            }
        }

        /// <summary>
        /// The dispose.
        /// </summary>
        public override void Dispose()
        {
            //Update the task file in case of unexpected termination
            try
            {
                if (this.AmbientException != null)
                {
                    this.EncounteredErrors = true;
                }

                if (this.taskFile != null)
                {
                    int attempt = 0;
                    bool switchedAccounts = false;
                    // All changes to the task file happen under the shared task file lock, so they
                    // do not race with AddAccountToBatch or the task manager.
                    lock (SPTaskManager.TaskFileLock)
                    {
                        string accountsStr;
                        if (!this.isTaskDone)
                        {
                            attempt = this.taskParams.GetValueOrDefault("Attempt", 0);
                            // In batch mode, the account that failed is rotated to the end of the
                            // list so the other accounts get a turn first.
                            if (this.taskParams.TryGetValue("AccountGuid", out accountsStr) && accountsStr.Contains(","))
                            {
                                //Switch task accounts
                                List<string> accounts = accountsStr.CSVtoList<string>();
                                accounts.Remove(this.AccountGuid);

                                string lastAccount;
                                if (this.taskParams.TryGetValue("LastAccountGuid", out lastAccount))
                                {
                                    //If this is true then we have already done the batch before. Either way, make sure the last account guid is pushed to the end.
                                    accounts.Add(this.AccountGuid);
                                    // Coming back round to the account marked as last means the
                                    // whole batch has been tried once, so only then does the
                                    // attempt count go up.
                                    if (lastAccount.Equals(this.AccountGuid))
                                    {
                                        //At least one account will try again
                                        attempt++;
                                        if (accounts.Count > 1)
                                        {
                                            this.taskParams["Message"] = "Waiting before retrying the remaining " + accounts.Count.QuantStr(SSResources.account);
                                        }
                                    }
                                    else
                                    {
                                        switchedAccounts = true;
                                    }
                                }
                                else
                                {
                                    // On the first rotation, the account that is currently last is
                                    // recorded as the marker for the end of a full pass.
                                    this.taskParams["LastAccountGuid"] = accounts.Last(); //The first time we repeat, tell future iterations that this is the last account in the list
                                    accounts.Add(this.AccountGuid);
                                    switchedAccounts = true;
                                }

                                this.taskParams["AccountGuid"] = accounts.ToCSV();
                            }
                            else
                            {
                                if (this.taskParams.ContainsKey("LastAccountGuid"))
                                {
                                    //We were in batch mode, make sure to reset batch mode by removing this param.
                                    this.taskParams.Remove("LastAccountGuid");
                                    this.taskParams.Remove("Message");
                                }
                                attempt++;
                            }
                        }
                        // After the 14th failed attempt the task is given up. The exception is
                        // BackupFinalise, which keeps retrying.
                        bool isFinalAttempt = attempt > 13;
                        if (this.isTaskDone || (isFinalAttempt && !(this is BackupFinalise)))
                        {
                            if (!this.Terminated && this.taskParams.TryGetValue("AccountGuid", out accountsStr)
                                && this.AccountGuid.IsGuid())
                            {
                                //Just finished an account, remove it from the list
                                List<String> account = accountsStr.CSVtoList<string>();
                                account.Remove(this.AccountGuid);

                                // When the list becomes empty, PerpetualGuid, if present, refills
                                // it, so the task starts again with those accounts.
                                if (account.Count == 0 && this.taskParams.TryGetValue("PerpetualGuid", out accountsStr))

                                {
                                    account = accountsStr.CSVtoList<string>();
                                }

                                if (account.Count > 0)
                                {
                                    // When a batch is given up, the task file is not rewritten for
                                    // the remaining accounts, and the task is cleaned up.
                                    if (!isFinalAttempt || !this.taskParams.ContainsKey("LastAccountGuid"))
                                    {
                                        this.taskParams["AccountGuid"] = account.ToCSV();
                                        // The attempt count goes back to 0 because each new
                                        // account gets its own full set of retries.
                                        this.taskParams["Attempt"] = "0"; //Reset attempt since we're done with at account.
                                        this.taskParams.Remove("LastAccountGuid"); //We're obviously not in batch mode anymore.
                                        this.taskFile.Position = 0;
                                        this.taskFile.Write(this.taskParams.ToNameValueLines().ToSingleLine().ToUtf8());
                                        this.taskFile.SetLength(this.taskFile.Position);
                                        this.taskFile.Close();
                                        switchedAccounts = true;
                                    }
                                }
                                this.activityManager.IsDirty = true;
                            }

                            if (!switchedAccounts)
                            {
                                try
                                {
                                    if (isFinalAttempt)
                                    {
                                        //Only remove the task file if we're done with it.
                                        if (this.TaskKey != null)
                                        {
                                            this.activityManager.AccountLogout(this);
                                        }

                                        this.SaveLocalSettings();
                                        // This is cleared after saving so that disposal does not
                                        // write the local settings a second time.
                                        this.localSettings = null; //Get rid off this or else writes to localsettings.txt will not happen being Disposed.

                                        var taskManager = this.ssFactory.CreateTaskManager<SSTaskManager>();
                                        taskManager.CleanupCanceledQueuedTask(this.taskFile.Name, this.taskParams);
                                    }
                                }
                                finally
                                {
                                    this.TaskCompleted();
                                }
                            }
                        }
                        else
                        {
                            this.taskParams["Attempt"] = attempt.ToInvariantString();
                            this.taskFile.Position = 0;
                            //Only overwrite this if no message has been set by a backend
                            if (!this.taskParams.ContainsKey("LastAccountGuid") || !this.taskParams.ContainsKey("Message"))
                            {
                                if (this.AmbientException != null)
                                {
                                    this.taskParams["Message"] = this.AmbientException.Message.Replace(Environment.NewLine, ",");
                                } else if (!this.TaskMessage.IsNullOrEmpty())
                                {
                                    this.taskParams["Message"] = this.TaskMessage.Replace(Environment.NewLine, ",");
                                }
                            }
                            this.taskFile.Write(this.taskParams.ToNameValueLines().ToSingleLine().ToUtf8());
                            this.taskFile.SetLength(this.taskFile.Position);
                            if (switchedAccounts)
                            {
                                // Switching accounts resets the delay, so the next account starts
                                // right away (0² = 0 minutes).
                                attempt = 0; //First try on next account, always.
                            }
                            //Exponential retry policy below
                            DateTime retryTime = DateTime.UtcNow.AddMinutes(Math.Pow(attempt, 2));
                            // The future last-write time on the task file acts as the time before
                            // which the task should not be retried.
                            Storage.FileSystem.SetLastWriteTimeUtc(this.taskFile.GetHandleSafely(), retryTime);
                            this.taskFile.Close();
                            if (!this.Hidden)
                            {
                                string activityMessage = "Queued";
                                if (attempt > 0)
                                {
                                    activityMessage += ", attempt " + attempt.ToString();
                                }
                                if (this.AmbientException != null)
                                {
                                    activityMessage += ": " + this.AmbientException.Message.Replace(Environment.NewLine, ",");
                                } else if (this.TaskMessage != null)
                                {
                                    activityMessage += ": " + this.TaskMessage;
                                }
                                this.activityManager.QueuedActivity[Path.GetFileName(this.taskFile.Name)] = new ActivityItem()
                                {
                                    TaskFile = Path.GetFileName(this.taskFile.Name),
                                    AccountGuid = this.taskParams.GetValueOrDefault<string, string>("AccountGuid", string.Empty),
                                    AccountName = (Strings.Formatting.IsNullOrEmpty(this.AccountName) ? "Queued" : this.AccountName),
                                    AccountGroup = (Strings.Formatting.IsNullOrEmpty(this.AccountGroup) ? "Queued" : this.AccountGroup),
                                    ActivityType = this.activityType,
                                    Message = activityMessage,
                                };
                                this.activityManager.IsDirty = true;
                            }
                        }
                    }
                    //Yield, to see if another account should be worked on
                    this.taskFile.Dispose();
                    if (switchedAccounts)
                    {
                        // This flag is raised after switching accounts so the next account in the
                        // batch is picked up promptly.
                        SPTaskManager.NewTasksQueued = true;
                    }
                }
            }
            finally
            {
                base.Dispose();
            }
        }

        protected override void LogDoneMessage(TimeSpan taskDuration)
        {
            var logLevel = NLog.LogLevel.Info;
            string taskDescription = this.GetTaskDescription();
            if (Terminated)
            {
                taskDescription += SSResources.was_aborted;
                logLevel = NLog.LogLevel.Warn;
            }
            else if (this.isTaskDone)
            {
                if (this.EncounteredErrors)
                {
                    taskDescription += SSResources.completed_with_errors;
                    logLevel = NLog.LogLevel.Warn;
                }
                else
                {
                    taskDescription += SSResources.completed_successfully;
                }

                // The duration is added only for tasks that take longer than one second.
                taskDescription += ((taskDuration.TotalSeconds > 1) ? SSResources._in_ + Dates.TimePeriod(taskDuration) : string.Empty);
            }
            else
            {
                taskDescription += SSResources.did_not_complete;
                logLevel = NLog.LogLevel.Warn;
            }

            if (SkipDoneMessage)
            {
                logLevel = NLog.LogLevel.Debug;
            }

            Log(logLevel, taskDescription);
        }

        /// <summary>
        /// Measures the duration (utc) of the task, updates the task file and moves the file to the completed task archive directory specified by config
        /// </summary>
        public void TaskCompleted()
        {
            if (this.Status == TaskStatus.STARTED || this.Status == TaskStatus.STARTING || this.Status == TaskStatus.InProgress || this.Status == TaskStatus.Queued)
            {
                this.Status = this.Terminated ? TaskStatus.CANCELED : TaskStatus.Completed;
            }

            this.taskParams["Status"] = this.Status.ToString();
            if (TaskStartTime != null)
            {
                this.taskParams["TimeStarted"] = TaskStartTime.Value.ToString("o");
            }

            this.taskParams["TimeCompleted"] = DateTime.UtcNow.ToString("o");
            string taskID = Path.GetFileNameWithoutExtension(this.taskFile.Name);
            string taskFileExtension = Path.GetExtension(this.taskFile.Name);
            // A file whose name matches its extension is treated as a controller task and gets an
            // expiry time.
            if (Strings.Comparison.SameText(taskID, taskFileExtension))
            {
                //It's a controller task, time to start expiring
                //Start expiring controller tasks after being completed (use the tier registry override if it is present)
                this.taskParams["MinutesToKeepCompleteTask"] = Globals.BaseSettings.MinutesToKeepCompleteControllerTasks.ToInvariantString();
            }

            this.taskFile.Position = 0;
            this.taskFile.Write(this.taskParams.ToNameValueLines().ToSingleLine().ToUtf8());
            this.taskFile.SetLength(this.taskFile.Position);
            // The last-write time is set to now, replacing any future retry time, so that expiry
            // is measured from completion.
            Storage.FileSystem.SetLastWriteTimeUtc(this.taskFile.GetHandleSafely(), DateTime.UtcNow);

            //Move file to a directory for completed tasks
            Storage.FileSystem.CreateDirectory(Globals.BaseSettings.CompletedTaskPath);
            string completeTaskPath = Strings.Formatting.CombinePath(Globals.BaseSettings.CompletedTaskPath, this.TaskID.ToString() + taskFileExtension);

            // The file is renamed while still open and then closed. The completed copy is named by
            // TaskID plus the original extension.
            Storage.FileSystem.RenameOpenFile(this.taskFile.GetHandleSafely(), this.taskFile.Name, completeTaskPath, true);
            this.taskFile.Close();
        }

        protected void ThrottleConcurrentTasks()
        {
            ThrottleConcurrentTasks(GetMaxConcurrentTasks());
        }

        /// <summary>
        /// Delays the task until the number of tasks of the same type is at most the limit specified in the settings (or the specified default).
        /// </summary>
        protected void ThrottleConcurrentTasks(int defaultMaxConcurrentTasks)
        {
            int maxConcurrent = Settings.AppDotConfig.GetAppSetting("MaxConcurrent." + this.GetType().Name, defaultMaxConcurrentTasks);
            // A negative setting means one task per CPU core, and 0 turns throttling off.
            if (maxConcurrent < 0)
            {
                maxConcurrent = Environment.ProcessorCount;
            }
            if (maxConcurrent == 0)
            {
                return;
            }

            TaskStartTime = null;
            while (!Terminated && TaskStartTime == null)
            {
                int numLeft;
                int numLeftRunnableTasks;
                lock (activityLock)
                {
                    if (TaskStartTime != null || Terminated)
                    {
                        break;
                    }

                    var activityListItems = this.activityManager.ActivityItems;
                    // ActivityItems is filtered in place. This assumes it returns a fresh list
                    // each time.
                    activityListItems.RemoveAll(item => item.Activity.ActivityType != this.activityType);

                    FilterConcurrentTasks(activityListItems);

                    //First determine if we should wait (most tasks will not have to wait and only need the first check here)
                    numLeft = activityListItems.Count;  //Count before

                    activityListItems.RemoveAll(item => item.Task.StartTime != null);
                    //List now contains queued tasks only
                    numLeftRunnableTasks = numLeft - activityListItems.Count;   //Avoid recounting
                    // When a slot is free, only the queued task with the smallest total of .index
                    // and .dat files may take it. Every other task keeps waiting.
                    if (numLeftRunnableTasks < maxConcurrent)
                    {
                        //Potentially run this task

                        //Find the smallest task in the list and run it. This is to avoid scenarios where a large task blocks the small tasks.
                        //We don't use file size on the task itself because that wouldn't include size of file pointed to by stub files.
                        //So instead we use the aggregated .dat and .index file size which should be a pretty good indicator.
                        //Ignore any tasks that are not BackgroundTasks.
                        BackgroundTask smallestTask = null;
                        long smallestTaskSize = long.MaxValue;
                        foreach (ActivityListItem activityItem in activityListItems)
                        {
                            var backgroundTask = activityItem.Task as BackgroundTask;
                            if (backgroundTask != null)
                            {
                                long totalIndexesSize = backgroundTask.TotalBackupIndexesSize;
                                if (totalIndexesSize < smallestTaskSize)
                                {
                                    smallestTask = backgroundTask;
                                    smallestTaskSize = totalIndexesSize;
                                }
                            }
                        }

                        if (smallestTask == this)
                        {
                            //Allow the task to run if we had the smallest backup size of all tasks in the queue.
                            TaskStartTime = DateTime.UtcNow;
                        }
                    }
                }

                if (TaskStartTime == null)
                {
                    //Still waiting
                    this.message = string.Format(SSResources.Waiting_for_number_of_active_x_tasks_to_fall_below_y, GetTaskDescription(), maxConcurrent);

                    //Delay proportionally to the number of queued tasks (not including the still running backup job)
                    int numListQueued = Math.Max(numLeft - numLeftRunnableTasks, 1);
                    // Each waiting task sleeps 1 to 2 seconds, scaled by the queue length in steps
                    // of 50. With 120 queued tasks that is 3 times the random 1–2 s.
                    int totalSleep;
                    lock (activityLock)
                    {
                        totalSleep = ((numListQueued / 50) + 1) * BackgroundTask.rng.Next(1000, 2000);
                    }
                    // The wait uses the cancellation handle, so a termination wakes the task at
                    // once and does not wait out the full sleep.
                    this.CancellationTokenSource.Token.WaitHandle.WaitOne(totalSleep);  //This method might have been called between terminating and disposing the task, this will end the task from waiting.
                }
            }
        }

        /// <summary>
        /// Gets the total backup indexes and data size.
        /// </summary>
        internal static long GetTotalBackupIndexesSize(string taskAccountDir)
        {
            return Renvinex.Utilities.Storage.FileSystem
                        .GetEntries(Strings.Formatting.CombinePath(taskAccountDir, "Backups"), FileSystem.ReturnDirectories.FilesOnly,
                            SearchOption.TopDirectoryOnly, @file => @file.ExtensionIs(".index") || @file.ExtensionIs(".dat"))
                        .Sum(@file => @file.Size);
        }

        protected virtual int GetMaxConcurrentTasks()
        {
            return Environment.ProcessorCount;
        }

        protected virtual void FilterConcurrentTasks(List<ActivityListItem> activityListItems)
        {
        }

        protected void NotifyTunnelRefreshSetting()
        {
            CallContext callContext;
            if (SPCommsManager.TryRemoveTunnelConnection(this.accountGuid, out callContext))
            {
                try
                {
                    LogInfo("Notify remote tunnel to refresh settings");
                    callContext.IOStream.WriteByte((byte)TunnelMessage.REFRESH_SETTING);
                }
                catch (Exception ex)
                {
                    this.LogDebug(ex, "Error closing tunnel connection");
                }
            }
        }

        /// <summary>
        /// Gets task status.
        /// </summary>
        /// <returns>See summary.</returns>
        public TaskStatus GetTaskStatus()
        {
            return this.Status;
        }

        public override void AddAccountToBatch(string guid)
        {
            string accountsStr;
            // The contains check compares substrings. A GUID that is already listed is not added
            // again, and NumAccounts goes up by one for each GUID that is added.
            if (this.taskParams.TryGetValue("AccountGuid", out accountsStr) && !accountsStr.Contains(guid))
            {
                lock (SPTaskManager.TaskFileLock)
                {
                    this.taskParams["AccountGuid"] = accountsStr + "," + guid;
                    string numAccounts;
                    if (this.taskParams.TryGetValue("NumAccounts", out numAccounts))
                    {
                        this.taskParams["NumAccounts"] = (Conversion.ToInt(numAccounts, 1) + 1).ToInvariantString();
                    }
                    else
                    {
                        // If NumAccounts is absent, it is computed from the old list length plus
                        // the new GUID. For example, "a,b" gives 2 + 1 = 3.
                        this.taskParams["NumAccounts"] = (accountsStr.Count(x => x == ',') + 2).ToInvariantString();
                    }
                }
            }
        }
    }
}
