using System;
using System.Linq;

using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Events;
using Garmevan.StoragePlatform.StorageServer.Tasks.Move;

using Renvinex.Utilities;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.StorageServer.Tasks.Mirror {

    /// <summary>Task for Copying accounts to another location.</summary>
    public class CopySend : MoveSend {

        /// <summary>Creates a task based on a task file.</summary>
        /// <param name="taskFile">The task file to restore from.</param>
        public CopySend(System.IO.FileStream taskFile) : base(taskFile) {
            InitParams();
        }

        public CopySend(System.Collections.Generic.Dictionary<string,string> taskParams) : base(taskParams) {
        }

        #region Overrides
        //Indicate what this task should be when saved to the task file

        protected override void InitParams() {
            // A copy keeps the source account, unlike a move.
            taskParams["DoNotDelete"] = true.ToString();
            taskParams["ExtraMeta"] = "CopyTask";

            //We need to initialise to the right parameters here in case another instance of this task wasn't finished an Save()'d in the TaskManager
            LogContext["color"] = Globals.BaseSettings.MirrorColor;
            activityType = ActivityType.CopyToServer;     // CopyToServer activity type used for ActivityManager reporting.
            // These activities cannot run alongside a copy of the same account.
            ProhibitedConcurrentTasks.Add(ActivityType.Upgrade);
            ProhibitedConcurrentTasks.Add(ActivityType.MoveToVolume);
            ProhibitedConcurrentTasks.Add(ActivityType.EjectVolume);

            localSettings = null;

            // Counters are reset so a restored task does not carry totals from a saved run.
            TotalAccountFiles = 0;
            TotalAccountSize = 0;

            TotalFilesSent = 0;
            TotalSize = 0;
        }

        /// <summary>Gets a description of the task.</summary>
        /// <returns>A string that describes this task.</returns>
        public override string GetTaskDescription() {
            return "Account Copy";
        }

        public override bool IsAllowedTasksInProgress(ref bool foundOne, ref bool didLog)
        {
            ActivityType progressTask = activityManager.GetAccountActivity(AccountGuid).Intersect(ProhibitedConcurrentTasks).DefaultIfEmpty(ActivityType.Unknown).First();

            if (progressTask != ActivityType.Unknown)
            {
                // Records whether the blocking task is a Cleanup or ImageTask for the caller.
                foundOne = foundOne || progressTask == ActivityType.Cleanup || progressTask == ActivityType.ImageTask;

                if (!didLog)
                {
                    // Logged once per wait, tracked through didLog.
                    SetMessageAndLog("Waiting for other {0} task to finish before continuing with " + GetTaskDescription(), progressTask.ToString());
                    didLog = true;
                }
                return true;
            }

            return false;
        }

        #endregion
        #region Instance methods

        public void Finalise()
        {
            // Finalises only for mirror sends, and only here rather than in the base, so it
            // happens once.
            if (taskParams.GetValueOrDefault("MirrorSend", false)) {
                // Don't call base. We only want to finalise a copy once.

                AccountDir = ssFactory.CreateAccountManager().GetAccountDirectory(accountGuid);

                // Settings are reloaded from disk before the mirror date and server are saved.
                localSettings = LocalSettings.GetOrCreate(Formatting.CombinePath(AccountDir, "LocalSettings.txt"),
                    accountGuid
                );
                localSettings.LastMirrorDate = DateTime.UtcNow;
                localSettings.LastMirrorServer = SSGlobals.Settings.MirrorIPAndPort;
                SaveLocalSettings();

                MirrorEventArgs args = new MirrorEventArgs {
                    AccountGuid = AccountGuid,
                    AccountId = accountSettings?.AccountId,
                    GroupId = accountSettings?.GroupId,
                    DataSent = TotalSize,
                    FilesSent = TotalFilesSent,
                    FilesMissing = 0,
                    Duration = DateTime.UtcNow - TaskStartTime,
                    UpToDate = isTaskDone,      // If the mirror wasn't finished then it cannot be up-to-date. isTaskDone is true if every file was sent.
                    MirrorGuid = SSGlobals.Settings.MirrorServerGuid
                };
                // A default time span queues the event with no delay.
                ssFactory.CreateEventManager().QueueEvent(args, default(TimeSpan));
            }
        }

        #endregion

    }

}
