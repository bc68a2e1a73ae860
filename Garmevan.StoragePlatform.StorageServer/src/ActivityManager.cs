/*
 * Tracks which tasks are running for each account and decides whether a new task may start beside
 * them. Tasks register through AccountLogin, which checks exclusivity, repeated-type and
 * prohibited-type rules against the same account's entries under the write lock. They leave
 * through AccountLogout. The stop methods collect matching entries under a read lock and call
 * Terminate after releasing it. IsDirty polls every task's status, refreshes the stored activity
 * records and reports whether anything changed, and GetSSActivity rebuilds its cached snapshot
 * only when it does. A nested test task generates load: it logs in, waits for a slot under a
 * per-type limit, and then advances one step per status poll until it logs itself out.
 */
using Garmevan.StoragePlatform.Common.Enums;
using static Garmevan.StoragePlatform.Common.Globals;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Structs;
using Garmevan.StoragePlatform.StorageServer.Interface;
using Garmevan.StoragePlatform.StorageServer.Properties;
using Resources = Garmevan.StoragePlatform.StorageServer.Properties.Resources;
using Garmevan.StoragePlatform.StorageServer.Tasks;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Concurrency;
using Renvinex.Utilities.Strings;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Activity = Garmevan.StoragePlatform.Common.Structs.Activity;
using System.Linq;
using System.Threading;

namespace Garmevan.StoragePlatform.StorageServer
{
    public class ActivityManager : StoragePlatform.StorageServer.Interface.IActivityManager
    {
        /// <summary>
        /// One-shot override. Setting it true makes the next IsDirty read return true at once,
        /// without polling tasks and without clearing dirty, and that read resets it.
        /// </summary>
        private bool forceDirty = false;
        public bool IsDirty
        {
            // Calls GetStatus on every task, hidden ones included, but refreshes only the visible
            // ones, setting dirty when a message, total or position changed. A write lock is
            // needed because the stored Activity records are modified. The flag as it stands after
            // polling is returned and then cleared, so two reads with no progress in between give
            // true and then false.
            get
            {
                if (forceDirty)
                {
                    forceDirty = false;
                    return true;
                }

                using (new WriteLock(padlock))
                {
                    var activities = activityList.Values.ToArray();
                    foreach (var activityItem in activities)
                    {
                        //  Copy so they are not overwritten
                        long total, position;
                        bool itemsNotSize;
                        string message;

                        //  Collect Task information
                        activityItem.Task.GetStatus(out position, out total, out itemsNotSize, out message);

                        //  Don't display hidden tasks
                        if (activityItem.Task.Hidden)
                            continue;

                        string displayMessage;
                        // Position and total are only shown once a task reports progress; at
                        // position 0 the plain message is used.
                        if (position > 0)
                        {
                            //  Also show speed if it is available
                            var speed = activityItem.Task.ShowProgressSpeed ? activityItem.Task.GetTransferSpeed() : string.Empty;

                            // Example: message "Backup", position 5, total 20 and no speed gives
                            // "Backup (5/20)". Position 25 with total 20 gives "Backup
                            // (25/unknown)". The speed string is appended with no separator of its
                            // own.
                            if (activityItem.Task.ShowPosition)
                            {
                                //  Position must be shown
                                var positionStr = itemsNotSize ? position.ToString("N0") : position.ToSizeString(true);

                                //  Position may be bigger than end
                                var endStr = position <= total ? (itemsNotSize ? total.ToString("N0") : total.ToSizeString(true)) : "unknown";

                                displayMessage = "{0} ({1}/{2}){3}".FormatWith(message, positionStr, endStr, speed);
                            }
                            else displayMessage = message + speed;
                        }
                        else displayMessage = message;

                        //  Determine if we have new information that should raise the dirty flag
                        if (activityItem.Activity.Total != total ||
                            activityItem.Activity.Position != position ||
                            activityItem.Activity.Message != displayMessage)
                        {
                            // Only a real change raises dirty, so unchanged polls leave the flag
                            // as logins, logouts or earlier polls set it.
                            activityItem.Activity.Message = displayMessage;

                            activityItem.Activity.Total = total;
                            activityItem.Activity.Position = position;

                            dirty = true;
                        }
                    }

                    var wasDirty = dirty;
                    dirty = false;

                    return wasDirty;
                }
            }

            // Setting false also cancels a pending forced refresh. Neither value touches dirty
            // itself.
            set
            {
                forceDirty = value;
            }
        }

        /// <summary>
        /// Dictionary containing task and quick activity items, not currently visible...
        /// </summary>
        public Dictionary<string, ActivityItem> QueuedActivity { get; set; } = new Dictionary<string, ActivityItem>();

        /// <summary>
        /// Snapshot of the visible activity records, taken under the read lock; hidden tasks are
        /// left out.
        /// </summary>
        public ActivityItem[] ActivityList
        {
            get
            {
                using (new ReadOnlyLock(padlock))
                {
                    return activityList
                        .Values
                        .Where(activity => !activity.Task.Hidden)
                        .Select(activity => activity.Activity).ToArray();
                }
            }
        }

        /// <summary>
        /// Returns a new list of visible entries, so callers such as the throttling loop can remove
        /// items from it without altering the manager's own collection. The entries themselves are
        /// shared.
        /// </summary>
        public List<ActivityListItem> ActivityItems
        {
            get
            {
                using (new ReadOnlyLock(padlock))
                {
                    return activityList.Values.Where(activity => !activity.Task.Hidden).ToList();
                }
            }
        }

        /// <summary>
        /// True when any entry under the account is an exclusive task. An account with no entries
        /// is not locked.
        /// </summary>
        public bool IsAccountLocked(string accountGuid)
        {
            using (new ReadOnlyLock(padlock))
            {
                var taskList = activityList[accountGuid];
                return taskList != null && taskList.Any(account => account.Task.ExclusiveTask);
            }
        }

        /// <summary>
        /// GetAccountActivity takes the lock and returns a copy, so the Contains checks here run
        /// unlocked. An empty activityTypes sequence returns false.
        /// </summary>
        public bool IsAccountBusyWith(string accountGuid, IEnumerable<ActivityType> activityTypes)
        {
            var taskList = GetAccountActivity(accountGuid);
            return activityTypes.Any(taskList.Contains);
        }

        /// <summary>
        /// Matches on the exact runtime type, so subclasses of T do not count. It scans every
        /// account's entries rather than looking the account up by key.
        /// </summary>
        public bool IsAccountBusyWith<T>(string accountGuid) where T : Tasks.Base
        {
            using (new ReadOnlyLock(padlock))
            {
                foreach (ActivityListItem activity in activityList.Values)
                {
                    if (accountGuid == activity.Activity.AccountGuid && activity.Task.GetType() == typeof(T))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns a fresh list with one activity type per entry, so an account running two tasks
        /// of one type yields that type twice. An unknown account gives an empty list.
        /// </summary>
        public List<ActivityType> GetAccountActivity(string accountGuid)
        {
            using(new ReadOnlyLock(padlock))
            {
                var taskList = activityList[accountGuid];
                if(taskList == null)
                    return new List<ActivityType>();
                return taskList.Select(account => account.Activity.ActivityType).ToList();
            }
        }

        /// <summary>
        /// Yields the account's entry list, or a new empty list when the account has none.
        /// </summary>
        public IEnumerable<ActivityListItem> GetAccountActivityList(string accountGuid)
        {
            using (new ReadOnlyLock(padlock))
            {
                var tasks = activityList[accountGuid];
                return tasks ?? new List<ActivityListItem>();
            }
        }

        /// <summary>
        /// Decides under the write lock whether the task may run beside the account's current
        /// entries. If it may, the task is registered and the manager marked dirty. Returns false
        /// without registering when any rule refuses it; with testEnvironment set, every check is
        /// skipped.
        /// </summary>
        public bool AccountLogin(ActivityType activityType, IActivityQueryable task)
        {
            logger.Trace("Logging in account {0}:{1} task {2}", task.TaskKey, task.SecondaryTaskKey ?? string.Empty, activityType);

            var proceedWithLogin = false;
            using (new WriteLock(padlock))
            {
                //  Test environment override to allow all tasks...
                var taskList = activityList[task.TaskKey];
                if (taskList != null && !testEnvironment)
                {
                    //  Execute Exclusive
                    if (task.ExclusiveTask && taskList.Count > 0)
                    {
                        // An exclusive task may only join an account holding exactly one entry,
                        // and that entry must be a data verification, which is then ended.
                        // Example: a lone verification entry allows it, while a verification plus
                        // a backup is refused by the count.
                        if (taskList.Count > 1)
                            return false;

                        var verificationTask = taskList.FirstOrDefault(a => a.Activity.ActivityType == ActivityType.DataVerification);
                        if (verificationTask == null)
                            return false;

                        proceedWithLogin = true;
                    }

                    // Verification entries never block the new task. They are skipped, but flagged
                    // for termination when the new task is exclusive or either side prohibits the
                    // other; any other entry can refuse the login.
                    foreach (var currentTask in taskList)
                    {
                        if (currentTask.Activity.ActivityType == ActivityType.DataVerification)
                        {
                            //  Terminate Verification if:  1) new task is verification 2) task list contains exclusive 3) verification task contains in prohibited concurrents
                            if (task.ExclusiveTask ||
                                currentTask.Task.ProhibitedConcurrentTasks.Contains(activityType) ||
                                (task.ProhibitedConcurrentTasks.Contains(ActivityType.DataVerification)))
                            {
                                proceedWithLogin = true;
                            }

                            continue;
                        }

                        if (currentTask.Task.ExclusiveTask)
                        {
                            return false;
                        }

                        //  Not allowed for exactly the same tasks... unless is restore or mirror
                        if (activityType != ActivityType.Restore && activityType != ActivityType.Mirror)
                        {
                            // A second task of the same type and secondary key is refused, except
                            // for restores and mirrors. Example: two Backup logins with a null
                            // secondary key refuse the second one, while two Restore logins both
                            // pass unless a prohibited list stops them.
                            if (currentTask.Activity.ActivityType == activityType &&
                                currentTask.Activity.SecondaryKey == task.SecondaryTaskKey)
                            {
                                return false;
                            }
                        }
                        
                        // Prohibitions are checked both ways: the running task's list against the
                        // new type, then the new task's list against the running type.
                        if (currentTask.Task.ProhibitedConcurrentTasks.Contains(activityType))
                        {
                            return false;
                        }

                        if (task.ProhibitedConcurrentTasks.Contains(currentTask.Activity.ActivityType))
                        {
                            return false;
                        }
                    }
                }

                //  Create the activity item
                var activity = new ActivityItem
                {
                    TaskId = task.TaskId,
                    AccountGuid = task.TaskKey,
                    SecondaryKey = task.SecondaryTaskKey,
                    AccountName = task.AccountName,
                    AccountId = task.AccountId,
                    AccountGroup = task.AccountGroup,
                    GroupId = task.GroupId,
                    ActivityType = activityType,
                    Message = "Initializing  " + activityType,
                    Position = 0,
                    Total = 0
                };

                // The entry goes under TaskKey, which also becomes the activity's AccountGuid, so
                // the account lookups find it; the multimap holds several entries per key.
                activityList.Add(task.TaskKey, new ActivityListItem { Activity = activity, Task = task });
                dirty = true;
            }

            // Called on the new task after the write lock is released, so any logout it causes can
            // take the lock.
            if (proceedWithLogin)
                task.TerminateDataVerificationIfRunning();

            return true;
        }

        /// <summary>
        /// Removes the first entry under the task's key that is this same task object with the same
        /// secondary key, and marks dirty. A null key returns at once; when nothing matches, only a
        /// trace is logged.
        /// </summary>
        public void AccountLogout(IActivityQueryable task)
        {
            if (task.TaskKey == null)
                return;

            var taskType = task.GetType().Name;
            logger.Trace("Logging out account {0} for task {1}", task.TaskKey, taskType);

            using (new WriteLock(padlock))
            {
                var taskList = activityList[task.TaskKey];
                if (taskList != null)
                {
                    for (int i = 0; i < taskList.Count; i++)
                    {
                        if (ReferenceEquals(taskList[i].Task, task) && taskList[i].Task.SecondaryTaskKey == task.SecondaryTaskKey)
                        {
                            taskList.RemoveAt(i);
                            dirty = true;

                            //  Successfully logged-out, waiting thread will pick it up soon as we release lock...
                            return;
                        }
                    }
                }
            }

            logger.Trace("Logging out account {0} failed for task {1}", task.TaskKey, taskType);
        }

        /// <summary>
        /// Stops the all tasks.
        /// </summary>
        /// <param name="removeFromQueue">Should it be removed from the queue.</param>
        /// <param name="timeToWait">Time to wait for tasks to terminate</param>
        public void StopAllTasks(bool removeFromQueue, TimeSpan timeToWait)
        {
            logger.Debug("Stopping all tasks (waiting up to {0})", timeToWait);
            // Each Terminate goes through Concurrent.Queue instead of being called inline while
            // the read lock is held.
            using (new ReadOnlyLock(padlock))
            {
                foreach (ActivityListItem item in activityList.Values)
                {
                    logger.Debug("Terminating task for account {0}\\{1}", item.Task.AccountGroup, item.Task.AccountName);
                    Concurrent.Queue(item.Task.Terminate, removeFromQueue);
                }
            }

            try
            {
                var sw = Stopwatch.StartNew();
                // Polls every 500 ms until no entries remain or timeToWait passes, without
                // reporting which ended the wait. Example: with two seconds allowed and tasks that
                // never log out, the list is checked about four times. A zero wait skips the loop.
                while (sw.Elapsed < timeToWait)
                {
                    using (new ReadOnlyLock(padlock))
                    {
                        if (!activityList.Values.Any())
                            break;
                    }
                    Thread.Sleep(500);
                }
                logger.Debug("Waited {0} for tasks to shut down", sw.Elapsed);
            }
            catch (Exception e)
            {
                logger.Debug(e, "Exception while waiting for tasks to terminate: " + e.Message);
            }
        }

        /// <summary>
        /// Stops every task of the given type for one account, or for all accounts when accountGuid
        /// is null or empty. Returns whether anything matched, not whether it actually ended.
        /// </summary>
        public bool StopTasks(ActivityType type, string accountGuid, bool removeFromQueue)
        {
            var wasTaskStopped = false;
            var toStop = new List<ActivityListItem>();
            using (new ReadOnlyLock(padlock))
            {
                foreach (var item in activityList.Values)
                {
                    var activity = item.Activity;
                    if (activity.ActivityType == type)
                    {
                        if (accountGuid.IsNullOrEmpty() || accountGuid == activity.AccountGuid)
                        {
                            // Terminate runs after the read lock is released, so a task that logs
                            // out inside Terminate can take the write lock.
                            toStop.Add(item);
                            wasTaskStopped = true;
                        }
                    }
                }
            }
            foreach (var item in toStop)
                item.Task.Terminate(removeFromQueue);
            return wasTaskStopped;
        }

        public bool StopTask(string taskId, bool removeFromQueue)
        {
            // A taskId that is not a GUID throws instead of returning false.
            if (!Guid.TryParse(taskId, out Guid taskGuid))
                throw new ApplicationException("Invalid taskId");

            bool wasTaskStopped = false;
            var toStop = new List<ActivityListItem>();
            using (new ReadOnlyLock(padlock))
            {
                foreach (var item in activityList.Values)
                {
                    var activity = item.Activity;
                    // Every entry carrying this TaskId is stopped, not just the first.
                    if (activity.TaskId == taskGuid)
                    {
                        toStop.Add(item);
                        wasTaskStopped = true;
                    }
                }
            }
            foreach (var item in toStop)
                item.Task.Terminate(removeFromQueue);

            return wasTaskStopped;
        }

        public bool StopTasks<T>(string accountGuid, bool removeFromQueue) where T : Tasks.Base
        {
            var wasTaskStopped = false;
            var toStop = new List<ActivityListItem>();
            using (new ReadOnlyLock(padlock))
            {
                foreach (var item in activityList.Values)
                {
                    var activity = item.Activity;
                    // Exact runtime type match, as in IsAccountBusyWith<T>.
                    if (item.Task.GetType() == typeof(T))
                    {
                        if (accountGuid.IsNullOrEmpty() || accountGuid == activity.AccountGuid)
                        {
                            toStop.Add(item);
                            wasTaskStopped = true;
                        }
                    }
                }
            }
            foreach (var item in toStop)
                item.Task.Terminate(removeFromQueue);
            return wasTaskStopped;
        }

        /// <summary>
        /// Stops the other tasks.
        /// </summary>
        /// <param name="typeToKeep">Archive, Backup, Restore, Mirror, Integrity type to keep.</param>
        /// <param name="accountGuid">The account unique identifier.</param>
        /// <param name="removeFromQueue">Should it be removed from the queue.</param>
        internal void StopOtherTasks(ActivityType typeToKeep, string accountGuid, bool removeFromQueue)
        {
            var toStop = new List<ActivityListItem>();
            using (new ReadOnlyLock(padlock))
            {
                foreach (var item in activityList.Values)
                {
                    var activity = item.Activity;
                    // Every entry whose type differs from typeToKeep is stopped, including other
                    // accounts' entries when accountGuid is null or empty.
                    if (activity.ActivityType != typeToKeep)
                    {
                        if (accountGuid.IsNullOrEmpty() || accountGuid == activity.AccountGuid)
                        {
                            toStop.Add(item);
                        }
                    }
                }
            }
            foreach (var item in toStop)
                item.Task.Terminate(removeFromQueue);
        }

        /// <summary>
        /// Internal test method to create phantom users
        /// </summary>
        public void PhantomUsers(object users)
        {
            var random = new Random();
            // users arrives as object and is unboxed to int, so any other boxed type throws.
            for (int i = 0; i < (int)users; i++)
            {
                var newGuid = Guid.NewGuid();
                // Each phantom gets a fresh GUID as its account key, so no two share an account
                // and AccountLogin's per-account rules never refuse them. Its total of 0 to 99
                // steps comes from random.Next(100).
                var newUser = new PhantomTask(newGuid.ToString(), random.Next(100));

                // random.Next(16) + 2 gives values 2 through 17, cast to ActivityType whether or
                // not the enum names them. Values the switch does not list take the debug color.
                newUser.activityType = (ActivityType)(random.Next(16) + 2);

                switch (newUser.activityType)
                {
                    case ActivityType.Restore:
                        newUser.LogContext["color"] = BaseSettings.RestoreColor;
                        break;
                    case ActivityType.Backup:
                        newUser.LogContext["color"] = BaseSettings.BackupColor;
                        break;
                    case ActivityType.DataVerification:
                    case ActivityType.Integrity:
                        newUser.LogContext["color"] = BaseSettings.IntegrityColor;
                        break;
                    case ActivityType.Mirror:
                        newUser.LogContext["color"] = BaseSettings.MirrorColor;
                        break;
                    case ActivityType.Rollup:
                        newUser.LogContext["color"] = BaseSettings.RollupColor;
                        break;
                    case ActivityType.Move:
                        newUser.LogContext["color"] = BaseSettings.MoveColor;
                        break;
                    case ActivityType.SaveIndex:
                        newUser.LogContext["color"] = BaseSettings.ErrorColor;
                        break;
                    case ActivityType.Search:
                        newUser.LogContext["color"] = BaseSettings.SearchColor;
                        break;
                    default:
                        newUser.LogContext["color"] = BaseSettings.DebugColor;
                        break;
                }

                //  Create the task
                ThreadPool.QueueUserWorkItem(ExecuteWorker, newUser);
            }
        }

        /// <summary>
        /// Thread-pool entry point. Anything other than a PhantomTask is ignored. A task's
        /// exception is stored in its AmbientException rather than rethrown, with a forced
        /// collection first for out-of-memory, and only failures outside that are logged.
        /// </summary>
        internal void ExecuteWorker(object taskObject)
        {
            // A thread MUST NOT die. It is the responsibility of EVERY thread to catch exceptions at its top level.
            try
            {
                PhantomTask phantom = taskObject as PhantomTask;
                if(phantom != null)
                {
                    try
                    {
                        phantom.Execute();
                    }
                    catch (Exception e)
                    {
                        if (e is OutOfMemoryException)
                            GC.Collect();

                        phantom.AmbientException = e;
                    }
                }
            }
            catch (Exception thrown)
            {
                logger.Error(thrown, Resources.Exception_while_executing_task_e.FormatWith(taskObject));
            }
        }

        /// <summary>
        /// Counts entries per activity type across all accounts, hidden tasks included. Example:
        /// two Backup entries and one Restore give two rows with counts 2 and 1. The Select is
        /// lazy, but it reads a local dictionary, so enumerating it later needs no lock.
        /// </summary>
        public IEnumerable<AccountActivity> GetActivitySummary()
        {
            using (new ReadOnlyLock(padlock))
            {
                var dictionary = new Dictionary<int, int>();
                foreach (var activity in activityList.Values)
                {
                    dictionary[(int)activity.Activity.ActivityType] = dictionary.GetValueOrDefault((int)activity.Activity.ActivityType, 0) + 1;
                }
                return dictionary.Select(activity => new AccountActivity() { Activity = activity.Key, ActivityCount = activity.Value });
            }
        }

        public Activity[] GetSSActivity(string userAgent, string localAddress)
        {
            // Reading IsDirty here also polls every task and clears the flag, so other IsDirty
            // readers will not see this same change. When nothing changed, the previous snapshot
            // is returned.
            if (IsDirty)
            {
                var legacy = true;
                switch (userAgent)
                {
                    // Only user agents starting with "SPConsole" get the non-legacy item format; a
                    // null user agent keeps the legacy format.
                    case var s when s != null && s.StartsWith("SPConsole"):
                        legacy = false;
                        break;
                }

                // One Activity describes this server, listing visible entries followed by queued
                // ones. Each item's name is the AccountGuid when that contains an underscore,
                // otherwise AccountGroup + "_" + AccountName; a phantom with group PHANTOM and
                // name USER becomes PHANTOM_USER.
                _savedActivity = new[]
                {
                    new Activity
                    {
                        fs = localAddress,
                        type = 2,
                        mirroring = SSGlobals.IsMirrorActive,
                        rollupbusy = SSGlobals.IsRollupActive,
                        // Turn the new activity type into legacy activity
                        ms = ActivityList.Append(QueuedActivity.Values.ToArray()).Select(activity =>
                            new LegacyActivityItem(activity, activity.AccountGuid.IndexOf('_') >= 0 ? activity.AccountGuid : activity.AccountGroup + "_" + activity.AccountName, legacy)).ToArray()
                    }
                };
            }
            // Before any change has been seen the cache is null, so an empty array is stored and
            // returned.
            return _savedActivity ?? (_savedActivity = new Activity[0]);
        }

        /// <summary>
        /// Static, so the cache is shared by every ActivityManager, not only Instance.
        /// </summary>
        private static Activity[] _savedActivity;

        // Maintain a list of current activity loggged in by the account unique identifier...
        private readonly MultiMap<string, ActivityListItem> activityList = new MultiMap<string, ActivityListItem>();

        /// <summary>
        /// Starts true so the first IsDirty read reports a change. Logins, logouts and polls set
        /// it, and only IsDirty clears it.
        /// </summary>
        private bool dirty = true;
        /// <summary>
        /// Guards activityList and dirty. Readers take the read lock, while login, logout and
        /// IsDirty take the write lock.
        /// </summary>
        private readonly ReaderWriterLockSlim padlock = Locks.GetLockInstance();

        // A static activity manager shared by all logins and tasks...
        public static readonly ActivityManager Instance = new ActivityManager();

        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// When true, AccountLogin skips every concurrency rule and registers any task.
        /// </summary>
        public static bool testEnvironment = false;

        /// <summary>
        /// Test task that simulates load. It registers itself, waits for a slot under a per-type
        /// concurrency limit, then advances one step each time its status is polled.
        /// </summary>
        private class PhantomTask : IActivityQueryable
        {
            public PhantomTask(string accountGuid, long total)
            {
                this.tot = total;
                this.guid = accountGuid;

                TaskKey = accountGuid;
            }

            private readonly string guid;
            private readonly long tot;
            private long pos = 0;
            private bool terminate = false;
            private Dictionary<string, object> logContext;
            private Nullable<DateTime> TaskStartTime;
            public ActivityType activityType;
            private string Message;
            public Exception AmbientException;
            private long? totalBackupIndexesSize;
            /// <summary>
            /// A random value from 1000 to 1999, drawn on first read and then kept. The throttle
            /// uses it as the task's size when picking which waiting task starts next.
            /// </summary>
            public long TotalBackupIndexesSize
            {
                get
                {
                    if (!totalBackupIndexesSize.HasValue)
                    {
                        totalBackupIndexesSize = rng.Next(1000, 2000);
                    }
                    return totalBackupIndexesSize.Value;
                }
            }
            private static readonly Random rng = new Random();

            /// <summary>
            /// Static, so throttling decisions are serialized across all phantom tasks, not per
            /// task.
            /// </summary>
            private static readonly object activityLock = new object();

            private readonly CancellationTokenSource CancellationTokenSource = new CancellationTokenSource();

            public Dictionary<string, object> LogContext
            {
                get
                {
                    // Created on first use with case-insensitive keys.
                    return logContext ?? (logContext = new Dictionary<string, object>(16, StringComparer.OrdinalIgnoreCase));
                }
            }

            public virtual void Execute()
            {
                // The login result is ignored, so throttling runs even when the login was refused.
                Instance.AccountLogin(activityType, this);

                ThrottleConcurrentTasks();
            }

            private const int DEFAULT_MAX_CONCURRENT_TEST_TASKS = 8;
            protected void ThrottleConcurrentTasks(int defaultMaxConcurrentTasks = DEFAULT_MAX_CONCURRENT_TEST_TASKS)
            {
                // The limit comes from an app setting named after the runtime type, defaulting to
                // 8. A negative value means one per processor. Zero skips throttling and leaves
                // the task without a start time, so GetStatus never advances it.
                var maximumConcurrentTasks = Renvinex.Utilities.Settings.AppDotConfig.GetAppSetting($"MaxConcurrent.{GetType().Name}", defaultMaxConcurrentTasks);

                if (maximumConcurrentTasks < 0)
                    maximumConcurrentTasks = Environment.ProcessorCount;

                if (maximumConcurrentTasks == 0)
                    return;

                TaskStartTime = null;
                // Loops until this task has a start time or is terminated. A pass may start a
                // different task instead: whichever unstarted task of the same type has the
                // smallest TotalBackupIndexesSize.
                while (!terminate && !TaskStartTime.HasValue)
                {
                    int totalTasks, runningTaskCount;

                    // Do not allow 2 tasks to throttle at the same time
                    lock (activityLock)
                    {
                        if (TaskStartTime.HasValue || terminate)
                            break;

                        // Only visible entries of this task's type count, and removing the started
                        // ones leaves the candidates. Example: 10 entries with 3 started give
                        // totalTasks 10, runningTaskCount 3 and 7 candidates.
                        var tasks = Instance.ActivityItems;
                        tasks.RemoveAll(item => item.Activity.ActivityType != activityType);

                        totalTasks = tasks.Count;

                        tasks.RemoveAll(item => item.Task.StartTime.HasValue);
                        runningTaskCount = totalTasks - tasks.Count;

                        if (runningTaskCount < maximumConcurrentTasks)
                        {
                            //  Not running, find the lowest size
                            PhantomTask taskToStart = null;
                            long lowestSize = long.MaxValue;

                            // Entries that are not phantoms are never chosen; on a size tie the
                            // first one found is kept.
                            foreach (var root in tasks)
                            {
                                if (terminate)
                                    break;

                                var currentTask = root.Task as PhantomTask;
                                if (currentTask != null)
                                {
                                    var checkTotal = currentTask.TotalBackupIndexesSize;
                                    if (checkTotal < lowestSize)
                                    {
                                        taskToStart = currentTask;
                                        lowestSize = checkTotal;
                                    }
                                }
                            }

                            // Lowest should be bumped to the top...
                            if (taskToStart != null)
                            {
                                taskToStart.TaskStartTime = DateTime.UtcNow;
                            }
                        }
                        else if (runningTaskCount > maximumConcurrentTasks)
                        {
                            // Reached only when more tasks run than the limit allows. The count
                            // stored here is overwritten right after, because this task is still
                            // waiting.
                            Message = runningTaskCount.ToString();
                        }
                    }

                    if (!TaskStartTime.HasValue)
                    {
                        Message = $"Waiting for number of active {activityType} tasks to fall below {maximumConcurrentTasks}";
                        // The wait grows with the backlog, one to two seconds for each started
                        // block of 50 waiting tasks. Example: 120 waiting gives 120 / 50 + 1 = 3,
                        // so 3000 to 5999 ms. With none waiting, cycles is 1, giving 1000 to 1999
                        // ms.
                        var cycles = Math.Max(totalTasks - runningTaskCount, 1);
                        var fiftiesCycles = cycles / 50 + 1;
                        var millisecondsToWait = fiftiesCycles * rng.Next(1000, 2000);

                        // Tell the waithandle to wait this amount of time
                        CancellationTokenSource.Token.WaitHandle.WaitOne(millisecondsToWait);
                    }
                }
            }

            /// <summary>
            /// Once started, each call advances the position by one, so progress depends on how
            /// often IsDirty polls. When the position passes the total or the task is terminated,
            /// the task logs itself out; example: with total 3, the fourth poll gives position 4
            /// and logs out. Before it starts, the waiting message is reported at position 0.
            /// </summary>
            public void GetStatus(out long position, out long total, out bool itemsNotSize, out string message)
            {
                if (TaskStartTime.HasValue)
                {
                    pos += 1;
                    if (pos > tot || terminate)
                    {
                        Instance.AccountLogout(this);
                    }
                    Message = "Phantom {0} Progress {1} of {2}".FormatWith(guid, pos, tot);
                }

                position = pos;
                total = tot;
                itemsNotSize = false;
                message = Message;
            }

            public string TaskKey { get; set; }

            public string SecondaryTaskKey { get; private set; }

            public bool Hidden => false;

            public bool ShowPosition => true;

            public bool ShowProgressSpeed => false;

            #region IActivityQueryable Members
            public DateTime? StartTime
            {
                get
                {
                    return TaskStartTime;
                }
                set
                {
                    TaskStartTime = value;
                }
            }

            /// <summary>
            /// removeFromQueue is ignored. The flag ends the throttle loop at its next check, and
            /// the logout removes the entry at once.
            /// </summary>
            public void Terminate(bool x)
            {
                terminate = true;
                Instance.AccountLogout(this);
            }

            /// <summary>
            /// The reason is ignored.
            /// </summary>
            public void Terminate(bool removeFromQueue, String reason)
            {
                Terminate(removeFromQueue);
            }

            public string GetTransferSpeed()
            {
                return string.Empty;
            }

            public string GetTaskDescription()
            {
                return $"Phantom {activityType}";
            }

            public void TerminateDataVerificationIfRunning() { }

            public void AddAccountToBatch(string guid) { }

            public object Context { get; set; }
            public string AccountName { get { return "USER"; } }
            public int? AccountId { get; }
            public string AccountGroup { get { return "PHANTOM"; } }
            public int? GroupId { get; }
            public string PeerServer { get { return string.Empty; } }
            public List<ActivityType> ProhibitedConcurrentTasks => new List<ActivityType>(0);
            public bool ExclusiveTask => false;
            public Guid? TaskId { get; }

            #endregion
        }
    }
}
