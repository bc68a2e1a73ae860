/*
 * Sends an attach request to the controller for every account directory found on the storage
 * volumes, or only for the GUIDs listed in the AccountGuid task parameter. Each volume is listed
 * for top-level GUID-named directories holding Settings.txt. For each one, the remote settings,
 * plus any local settings, are read into a single event and queued through one event manager.
 * Termination is checked before each volume and each account. The task is marked done only after
 * every volume has been scanned.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Events;
using Garmevan.StoragePlatform.StorageServer;
using Garmevan.StoragePlatform.StorageServer.Interface;
using Renvinex.Utilities;
using Renvinex.Utilities.Strings;
using Strings = Renvinex.Utilities.Strings;
using FileSystem = Renvinex.Utilities.FileSystem;
using SSResources = Garmevan.StoragePlatform.StorageServer.Properties.Resources;

namespace Garmevan.StoragePlatform.StorageServer.Tasks
{
    /// <summary>
    /// BackgroundTask class for attaching accounts (controller is constantly attaching accounts and this just does the initial attachments)
    /// </summary>
    public class AttachAccount : BackgroundTask
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="taskFile">File containing task queue information</param>
        public AttachAccount(FileStream taskFile)
            : base(taskFile)
        {
            activityType = ActivityType.AttachAccount;
            skipAfterTaskScripts = true;
            LogContext["color"] = Globals.BaseSettings.AccountMigrationColor;
        }

        /// <summary>
        /// Task description text to log
        /// </summary>
        /// <returns>See summary.</returns>
        public override string GetTaskDescription()
        {
            return SSResources.Migrate_Account;
        }

        /// <summary>
        /// Verify disk capacity
        /// </summary>
        /// <returns>See summary</returns>
        protected override bool ShouldVerifyDiskCapacity()
        {
            return false;
        }

        /// <summary>
        /// Execute
        /// </summary>
        public override void Execute()
        {
            // Makes LogDoneMessage log the completion line at Debug level instead of Info or Warn.
            SkipDoneMessage = true;

            string accountsStr = string.Empty;
            // An empty array means no filter, so every account found is attached.
            string[] accountsToAttach = new string[] { };
            if (taskParams.TryGetValue("AccountGuid", out accountsStr))
            {
                // RemoveEmptyEntries drops blank items, so "a,,b," yields two GUIDs. A value made
                // only of commas yields none and falls back to attaching all accounts.
                accountsToAttach = accountsStr.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            }

            if (accountsToAttach.Length == 0)
            {
                LogDebug("No accounts specified for attachment, attaching all accounts");
            }

            // A single event manager is shared by every account queued below.
            var eventManager = this.ssFactory.CreateEventManager();

            // Scan each storage volume
            foreach (var storageVolume in SSGlobals.Settings.StorageVolumes)
            {
                if (this.Terminated)
                {
                    // Returning here leaves isTaskDone false, so Dispose treats the task as
                    // unfinished and requeues it with a retry time.
                    return;
                }

                LogDebug("Queuing accounts in volume '" + storageVolume + "' for attachment");

                // Find all account directories in the volume
                var fileList = Renvinex.Utilities.Storage.FileSystem.GetEntries(
                                        storageVolume,
                                        FileSystem.ReturnDirectories.DirectoriesOnly,
                                        SearchOption.TopDirectoryOnly,
                                        entry => entry.Name.IsGuid() && System.IO.File.Exists(Strings.Formatting.CombinePath(entry.FullPath, "Settings.txt"))
                                                && (accountsToAttach.Length == 0 || accountsToAttach.Contains(entry.Name)));

                // Entries were matched against the requested GUIDs with an exact, case-sensitive
                // string comparison.
                foreach (var account in fileList)
                {
                    if (Terminated)
                    {
                        return;
                    }

                    LogDebug("Queuing account '" + account.Name + "' for attachment");

                    // Inform core to load settings
                    try
                    {
                        string remoteSettingsPath = Strings.Formatting.CombinePath(account.FullPath, "Settings.txt");
                        // The file may have vanished since the listing; if so, the account is
                        // skipped without an event.
                        if (System.IO.File.Exists(remoteSettingsPath))
                        {
                            AccountSettingsEventArgs attachArgs = new AccountSettingsEventArgs();
                            attachArgs.AccountGuid = account.Name;
                            // Attach set to true marks this as an attach request rather than a
                            // settings update.
                            attachArgs.Attach = true;

                            attachArgs.Settings = Renvinex.Utilities.Storage.ReadFileContentsWithRetry(remoteSettingsPath, 5000).FromUtf8(true);

                            string localSettingsPath = Strings.Formatting.CombinePath(account.FullPath, "LocalSettings.txt");
                            if (System.IO.File.Exists(localSettingsPath))
                            {
                                // CRLF keeps the first local settings line from joining the last
                                // remote line; the local lines always follow the remote ones.
                                attachArgs.Settings += "\r\n";
                                attachArgs.Settings += Renvinex.Utilities.Storage.ReadFileContentsWithRetry(localSettingsPath, 5000).FromUtf8(true);
                            }

                            // send event that can be caught by controller
                            eventManager.QueueEvent(attachArgs);
                            // Adds 200 ms per queued account, so 50 accounts add at least 10
                            // seconds to the task.
                            Thread.Sleep(200);  //Manually stagger events so all accounts don't attach simultaneously
                        }
                    }
                    catch (Exception e)
                    {
                        // A failure on one account is only logged; the loop continues with the
                        // next account.
                        LogException(NLog.LogLevel.Error, "Error while queuing account for attachment.", e);
                    }
                }
            }
            // Reached only without termination; Dispose then takes the completed path and moves
            // the task file to the completed-task directory.
            this.isTaskDone = true;
        }
    }
}
