/*
 * Deletes an account folder, either at once or by writing the delete reason and keep hours into
 * its LocalSettings.txt and moving it into the ToDeleteFolderName folder beside it. The task-file
 * constructor reads the reason and hours from the task parameters, and zero hours means delete at
 * once. The folder constructor always deletes at once and never queues follow-up work. Execute
 * drops the cached settings for the account, deletes or moves the folder, and for queued tasks
 * then asks the mirror to delete its copy and queues a CleanupSIS task.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.StorageServer.Interface;
using Garmevan.StoragePlatform.StorageServer.Properties;
using NLog;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.StorageServer.Tasks
{
    /// <summary>
    /// Deletes an account. Deleted at once, or moved to the volume's ToDelete folder, where the
    /// house keeper (DeleteAccountsHelper) removes it once the hours to keep it have passed. The
    /// task file names the account (AccountGuid) and may give DeleteReason,
    /// HoursToKeepDeletedAccounts, DoNotDeleteOnMirror and QueueCleanupSIS.
    /// </summary>
    public class Delete : BackgroundTask
    {
        public Delete(FileStream taskFile) : base(taskFile)
        {
            Init();
            queued = true;
            // Without a DeleteReason parameter the reason is FromBrowser.
            DeleteReason = Conversion.ToEnum<DeleteReason>(taskParams.GetValueOrDefault(TaskParameterNames.DELETE_REASON, DeleteReason.FromBrowser.ToString()));
            // A missing value stays -1, which later means the house keeper's default hours are
            // used; 0 deletes at once, and a positive value is written as the keep time.
            hoursToKeep = taskParams.GetValueOrDefault(TaskParameterNames.HOURSTOKEEPDELETEDACCOUNTS, -1);
            DeleteImmediately = hoursToKeep == 0;
        }

        /// <summary>Deletes the given account folder (by default at once), outside the task queue.</summary>
        public Delete(string accountDir) : base(SSFactory.Instance)
        {
            Init();
            // An empty parameter set means none of the task file options apply.
            taskParams = new Dictionary<string, string>();
            AccountDir = accountDir;
            // Trailing separators are trimmed so "/vol/abc/" still yields the name "abc".
            AccountGuid = Path.GetFileName(accountDir.TrimEnd('/', '\\'));
            DeleteImmediately = true;
        }

        private int hoursToKeep = -1;

        /// <summary>True for a task from the queue, which also deletes the mirror's copy and cleans up shared data.</summary>
        private readonly bool queued;

        private void Init()
        {
            activityType = ActivityType.AccountDelete;
            LogContext["color"] = Common.Globals.BaseSettings.MoveColor;
        }

        public DeleteReason DeleteReason { get; set; } = DeleteReason.FromBrowser;

        /// <summary>When false, the account waits in the ToDelete folder before it is removed.</summary>
        public bool DeleteImmediately { get; set; }

        public override string GetTaskDescription() => Resources.Account_Delete;

        protected override bool ShouldVerifyDiskCapacity() => false;

        public override void Execute()
        {
            string accountDir = AccountDir;
            // A missing or empty folder counts as already deleted, and base.Execute is not run.
            if (accountDir.IsNullOrEmpty() || !Directory.Exists(accountDir))
            {
                isTaskDone = true;
                return;
            }

            base.Execute();
            if (Terminated)
            {
                return;
            }

            string accountGuid = Path.GetFileName(accountDir.TrimEnd('/', '\\'));
            // The cached local and account settings for this account are dropped before its folder
            // is deleted or moved.
            SSManager.Instance.LocalSettingsCache?.Remove(accountGuid);
            SSManager.Instance.AccountSettingsCache?.Remove(accountGuid);

            if (DeleteImmediately)
            {
                LogInfo(Resources.Deleting_account_x, accountGuid);
                Renvinex.Utilities.Storage.FileSystem.DeleteDirectory(accountDir);
            }
            else
            {
                MoveToDeleteFolder(accountDir, accountGuid);
            }

            // The folder constructor leaves queued false, so it never queues mirror or CleanupSIS
            // tasks.
            if (queued)
            {
                QueueFollowUpTasks(accountGuid);
            }

            isTaskDone = true;
        }

        /// <summary>Moves the account to &lt;volume&gt;/ToDelete and stamps it with the time and reason of its deletion.</summary>
        private void MoveToDeleteFolder(string accountDir, string accountGuid)
        {
            var settings = new LocalSettings(accountDir.CombinePath("LocalSettings.txt"));
            // A non-empty MirrorUser picks the mirror default hours from the helper and the mirror
            // keep-hours field below.
            bool isMirrorServer = !settings.MirrorUser.IsNullOrEmpty();
            // Given hours win: 48 stays 48, while -1 asks the helper for the hours for this reason
            // and server kind.
            int hours = hoursToKeep >= 0 ? hoursToKeep : ssFactory.CreateDeleteAccountsHelper().GetHoursToKeepDeletedAccount(DeleteReason, isMirrorServer);
            settings.DeleteReason = DeleteReason;
            if (isMirrorServer)
            {
                settings.HoursToKeepDeletedAccountsOnMirror = hours;
            }
            else
            {
                settings.HoursToKeepDeletedAccounts = hours;
            }

            // The settings are saved before the move so the reason and hours travel with the
            // folder.
            settings.SaveToFile(accountDir.CombinePath("LocalSettings.txt"));

            // The ToDelete folder sits in the account folder's parent, so "/vol/abc" moves to
            // "/vol/<ToDeleteFolderName>/abc".
            string toDeleteDir = Path.GetDirectoryName(accountDir.TrimEnd('/', '\\')).CombinePath(DeleteAccountsHelper.ToDeleteFolderName);
            Directory.CreateDirectory(toDeleteDir);
            string target = toDeleteDir.CombinePath(accountGuid);
            // An older folder with the same guid in ToDelete is removed first, because
            // Directory.Move fails when the target exists.
            if (Directory.Exists(target))
            {
                Renvinex.Utilities.Storage.FileSystem.DeleteDirectory(target);
            }

            LogInfo(Resources.Moving_account_x_to_ToDelete_directory_Account_will_be_deleted_in_y, accountGuid, hours.QuantStr("hour"));
            try
            {
                // Directory.Move throws IOException when it cannot move the folder, such as across
                // volumes; the fallback copies everything and then deletes the source.
                Directory.Move(accountDir, target);
            }
            catch (IOException ex)
            {
                LogException(LogLevel.Info, Resources.Could_not_Move_account_to_ToDelete_folder_using_copy_instead, ex);
                CopyDirectory(accountDir, target);
                Renvinex.Utilities.Storage.FileSystem.DeleteDirectory(accountDir);
            }

            try
            {
                // The moved folder gets the current time as its write time; a failure is only
                // logged and the move stands.
                Directory.SetLastWriteTimeUtc(target, DateTime.UtcNow);
            }
            catch (Exception ex)
            {
                LogException(LogLevel.Warn, Resources.Could_not_modify_folder_timestamp_for_automatic_clean_up_x.FormatWith(target), ex);
            }
        }

        /// <summary>
        /// Copies files first, overwriting existing ones, and then recurses into each subfolder.
        /// </summary>
        private static void CopyDirectory(string source, string target)
        {
            Directory.CreateDirectory(target);
            foreach (string file in Directory.GetFiles(source))
            {
                File.Copy(file, target.CombinePath(Path.GetFileName(file)), true);
            }

            foreach (string dir in Directory.GetDirectories(source))
            {
                CopyDirectory(dir, target.CombinePath(Path.GetFileName(dir)));
            }
        }

        /// <summary>The mirror server deletes its copy too, and the shared (.Global) data is cleaned up.</summary>
        private void QueueFollowUpTasks(string accountGuid)
        {
            ISSTaskManager taskManager = ssFactory.CreateTaskManager<ISSTaskManager>();
            // The mirror is asked to delete only when mirroring is on, a mirror address is set and
            // DoNotDeleteOnMirror is not true, which is its default.
            if (SSGlobals.Settings.MirroringEnabled && !SSGlobals.Settings.MirrorIPAndPort.IsNullOrEmpty() &&
                !taskParams.GetValueOrDefault(TaskParameterNames.DONOTDELETEONMIRROR, false))
            {
                // The remote task carries the delete reason but not the keep hours.
                taskManager.QueueTask(StorageServerTasks.QueueRemoteTask, accountGuid, new Dictionary<string, string>
                {
                    { TaskParameterNames.SERVER, SSGlobals.Settings.MirrorIPAndPort },
                    { TaskParameterNames.TASK, StorageServerTasks.Delete.ToString() },
                    { TaskParameterNames.DELETE_REASON, DeleteReason.ToString() }
                });
            }

            // Shared data cleanup is queued unless QueueCleanupSIS is given as false.
            if (taskParams.GetValueOrDefault("QueueCleanupSIS", true))
            {
                taskManager.QueueTask(StorageServerTasks.CleanupSIS);
            }
        }
    }
}
