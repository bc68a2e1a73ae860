/*
 * Runs storage rollups as a background task. Each pass walks every storage volume, picks account
 * folders whose key is cached, whose settings load and which report that a rollup is needed, sorts
 * them by backup index size and runs a rollup task for each one. The task type comes from the
 * generation in AccountSettings: generations below 3 use Gen1.RollUp, otherwise RollUp2 if
 * retention is on, else Gen3.RollUp. Passes repeat while any task did work.
 * SSGlobals.IsRollupActive is set in the constructor and cleared in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.StorageServer.Interface;
using Garmevan.StoragePlatform.StorageServer.Tasks.Gen1;
using Garmevan.StoragePlatform.StorageServer.Tasks.Gen3;
using Renvinex.Utilities.FileSystem;
using Renvinex.Utilities.Strings;
using NLog;
using static Renvinex.Utilities.Storage;

namespace Garmevan.StoragePlatform.StorageServer.Tasks
{
   /// <summary>
   /// The Storage rollup controller
   /// </summary>
   public class RollupController : BackgroundTask
   {
      private IAccountManager accountManager;
      private IAccountManager AccountManager
      {
         get
         {
            // The account manager is created through ssFactory on first access and then cached for
            // later calls.
            if (accountManager == null)
            {
               accountManager = ssFactory.CreateAccountManager();
            }
            return accountManager;
         }
      }

      /// <summary>
      /// Constructor
      /// </summary>
      public RollupController(FileStream taskFile)
         :base(taskFile)
      {
         activityType = ActivityType.Rollup;
         skipAfterTaskScripts = true;
         LogContext["color"] = Common.Globals.BaseSettings.RollupColor;
         // This is set to false again in the dispose
         SSGlobals.IsRollupActive = true;
      }

      public override string GetTaskDescription()
      {
         return Properties.Resources.Roll_up_of_all_accounts;
      }

      /// <summary>
      /// Performs all Rollups on accounts that need it
      /// </summary>
      public override void Execute()
      {
         // Each child rollup task also sets SkipDoneMessage, so no done message is logged for the
         // controller or for any single account.
         SkipDoneMessage = true;

         // Bail out early as we don't have any keys
         if (SSGlobals.DataKeyCache.Count == 0)
         {
            LogDebug("Unable to perform any roll-ups since no encryption keys are available.");
            isTaskDone = true;
            return;
         }

         // This will be true if any roll-up did any work and we should loop back around and see if we can do more
         bool didRollupWork;
         // Each pass clears didRollupWork first, so the loop ends after the first pass in which no
         // account task reports PerformedWork.
         do
         {
            didRollupWork = false;
            foreach (var volumePath in SSGlobals.Settings.StorageVolumes)
            {
               if (Terminated)
               {
                  return;
               }

               // isTaskDone is set when the schedule window closes, so the remaining volumes are
               // skipped. The next pass, if there is one, also breaks here at once.
               if (isTaskDone)
               {
                  break;
               }

               this.LogDebug("Performing roll-up on accounts in volume " + volumePath);

               // Only top-level folders whose name is a GUID and which hold LocalSettings.txt
               // count as accounts.
               List<FileInformation> accounts = FileSystem.GetEntries(volumePath, ReturnDirectories.DirectoriesOnly, SearchOption.TopDirectoryOnly, a => ((a.Name.IsGuid() && File.Exists(Formatting.CombinePath(a.FullPath, "LocalSettings.txt")))) ).ToList();

               // Skip any account with other concurrent backups
               bool skipBackingUpAccounts = SSGlobals.Settings.ProhibitConcurrentBackupsAndRollups;
               // The predicate returns true to drop an account. If it throws, the account is kept,
               // and the checks in the run loop below decide whether it is rolled up.
               accounts.RemoveAll(account =>
               {
                  try
                  {
                     string accountGuid = account.Name;
                     if (!SSGlobals.DataKeyCache.ContainsKey(accountGuid))
                     {
                        this.LogTrace("Not rolling up account {0} since the key is not available", accountGuid);
                        return true;
                     }

                     // Load the account settings
                     var settingsFilePath = Formatting.CombinePath(account.FullPath, "Settings.txt");
                     // This fills AccountSettings. The generation check and
                     // DetermineGen3RollupType both read it, so it must be loaded before the task
                     // is built.
                     if (!base.LoadAccountSettings(settingsFilePath))
                     {
                        this.logger.Trace("{0} was not found in {1}", "Settings.txt", account.FullPath);
                        return true;
                     }

                     int accountGeneration = AccountSettings.Generation;
                     // This task is only a probe and is disposed at the end of the block. A new
                     // task is built for the actual run.
                     using (var task = accountGeneration < 3 ? new Gen1.RollUp(accountGuid) : this.DetermineGen3RollupType(accountGuid))
                     {
                        task.SkipDoneMessage = true;
                        task.AccountGuid = null;

                        // Don't check for rollup on mirrors, they will be done when the SS gives us an index.
                        if (task.LocalSettings != null)
                        {
                           // A null LocalSettings skips both the mirror check and the move check.
                           if (task.LocalSettings.DataIndexPending)
                           {
                              this.LogDebug("Not rolling up mirror account {0} since it is awaiting a data index from the SS", accountGuid);
                              return true;
                           }

                           // Can't rollup an account while the account is being moved somewhere else
                           if (task.LocalSettings.MoveCopyInProgress)
                           {
                              this.LogDebug("Not rolling up account {0} since an account move is in progress", accountGuid);
                              return true;
                           }
                        }

                        // Check if a rollup is actually required
                        bool rollupRequired = accountGeneration < 3 ?
                           ((Gen1.RollUp)task).CheckIfRollUpIsRequired(Logger.IsTraceEnabled) :
                           !AccountSettings.RetentionEnabled ?
                              ((Gen3.RollUp)task).CheckIfRollUpIsRequired(Logger.IsTraceEnabled) :
                              ((RollUp2)task).CheckIfRollUpIsRequired(Logger.IsTraceEnabled).Result;

                        // The casts above match how the task was built, because both use the same
                        // generation and RetentionEnabled values. The RollUp2 check is
                        // asynchronous, and .Result blocks until it finishes.
                        if (!rollupRequired)
                        {
                           return true;
                        }

                        // This is for the roll-up task messages so we won't have two blank lines in the log
                        task.SkipDoneMessage = true;
                     }

                     // The account is valid
                     return false;
                  }
                  catch (Exception ex)
                  {
                     this.LogException(NLog.LogLevel.Debug, "Error while filtering account for roll-up.", ex);
                     return false;
                  }
               });

               // Sort by total size ascending so we process the accounts in level order which is better space management strategy.
               if (accounts.Count > 1)
               {
                  try
                  {
                     // GetTotalBackupIndexesSize runs on every comparison, not once per account.
                     // If sorting throws, the error is logged and the list is used in the order it
                     // is in.
                     accounts.Sort((x, y) => GetTotalBackupIndexesSize(x.FullPath).CompareTo(GetTotalBackupIndexesSize(y.FullPath)));
                  }
                  catch ( Exception ex)
                  {
                     this.LogException(NLog.LogLevel.Debug, "Error while sorting accounts to roll-up: " + ex.Message, ex);
                  }
               }

               // Roll-up all the accounts on the volume that require it
               for (int i = 0; i < accounts.Count; i++)
               {
                  var account = accounts[i];

                  // We're about to do some work so check first if we've been terminated.
                  if (Terminated)
                  {
                     return;
                  }

                  // If a scheduled window has been set then skip if we are not in that window
                  TimeSpan scheduleStart = SSGlobals.Settings.RollupScheduleStart;
                  // A start equal to the stop turns off the window. Only the stop time is checked
                  // here; the start time appears only in the log message.
                  TimeSpan scheduleStop = SSGlobals.Settings.RollupScheduleStop;
                  if (scheduleStart != scheduleStop)
                  {
                     DateTime currentTime = DateTime.UtcNow;
                     DateTime stopTime = currentTime.Date + scheduleStop;
                     // The window crosses midnight, so the stop moves to the next day. Example:
                     // start 22:00, stop 06:00, now 23:00 UTC gives a stop of tomorrow 06:00,
                     // which is after now, so the rollup continues.
                     if (scheduleStop < scheduleStart)
                     {
                        stopTime = stopTime.AddDays(1);
                     }

                     // Stop the roll-up and re-schedule it with the new start time if it's supposed to be stopped now
                     if (stopTime <= currentTime)
                     {
                        // Example: start 01:00, stop 05:00, now 06:00 UTC gives a stop of today
                        // 05:00, which is at or before now, so the task ends.
                        this.LogInfo(Properties.Resources.Roll_up_window_has_closed_and_will_re_open_at_x, scheduleStart);
                        isTaskDone = true;
                        break;
                     }
                  }

                  string accountGuid = account.Name;
                  // The key is checked again just before the run, not only during filtering.
                  if (!SSGlobals.DataKeyCache.ContainsKey(accountGuid))
                  {
                     this.LogTrace("Not rolling up account {0} since the key is not available", accountGuid);
                     continue;
                  }

                  // A backup, restore, list progress, log collection or incoming replication on
                  // the account always blocks a rollup. A live backup blocks it only when the
                  // concurrency setting is on.
                  List<ActivityType> activityTypes = this.activityManager.GetAccountActivity(accountGuid);

                  // See if there is another activity that blocks us
                  if (activityTypes.Contains(ActivityType.Backup) || activityTypes.Contains(ActivityType.Restore) ||
                  activityTypes.Contains(ActivityType.ListProgress) || activityTypes.Contains(ActivityType.LogCollection) ||
                  activityTypes.Contains(ActivityType.ReplicationIn))
                  {
                     this.LogTrace("Not rolling up account {0} since there is another blocking task active", accountGuid);
                     continue;
                  }

                  if (skipBackingUpAccounts && activityTypes.Contains(ActivityType.LiveBackup))
                  {
                     this.LogTrace("Not rolling up account {0} since it is currently backing up", accountGuid);
                     continue;
                  }

                  try
                  {
                     // Load the account settings
                     var settingsFilePath = Formatting.CombinePath(account.FullPath, "Settings.txt");
                     // Settings must be loaded again because filtering loaded them for every
                     // account in turn. AccountSettings still holds the values of the last account
                     // that was filtered.
                     if (!base.LoadAccountSettings(settingsFilePath))
                     {
                        logger.Debug("{0} was not found in {1}", "Settings.txt", account.FullPath);
                        continue;
                     }

                     int accountGeneration = AccountSettings.Generation;
                     using (var task = accountGeneration < 3 ? new Gen1.RollUp(accountGuid) : this.DetermineGen3RollupType(accountGuid))
                     {
                        try
                        {
                           if (accounts.Count > 1)
                           {
                              // The prefix reads, for example, "account 2 of 5", built from i + 1.
                              // It is added only when there is more than one account.
                              task.MessagePrefix = Properties.Resources.Account_x_of_y.FormatWith(i + 1, accounts.Count);
                           }
                           task.Execute();
                        }
                        catch (Exception ex)
                        {
                           // A failure inside the task marks it as having errors. The work check
                           // and the termination check below still run, and the task is still
                           // disposed.
                           this.LogException(NLog.LogLevel.Debug, ex.Message, ex);
                           task.EncounteredErrors = true;
                        }

                        // Each type has its own PerformedWork flag, so the task is cast to each in
                        // turn. A null result counts as false.
                        if (((task as Gen1.RollUp)?.PerformedWork ?? false) || ((task as Gen3.RollUp)?.PerformedWork ?? false) || ((task as RollUp2)?.PerformedWork ?? false))
                        {
                           didRollupWork = true;
                        }

                        // A child task that was terminated, but not because it was blocked,
                        // terminates the controller. The Terminated check at the top of the next
                        // account then returns.
                        if (task.Terminated && !task.isBlocked)
                        {
                           Terminate(true);
                        }
                     }
                  }
                  catch (Exception ex)
                  {
                     // Errors from loading settings, building the task or disposing it are logged
                     // at Error level. Processing goes on with the next account.
                     LogException(LogLevel.Error, string.Format(Properties.Resources.Error_while_rolling_up_account_e, ex.Message), ex);
                  }
               }
            }
         } while (didRollupWork);

         // This point is reached only when a pass does no work or the window closes. Returns
         // caused by termination skip it and leave IsRollupCheckRequired unchanged.
         isTaskDone = true;
         SSGlobals.IsRollupCheckRequired = false;
      }

      /// <summary>
      /// Reads AccountSettings, so the caller must load the account's settings before calling this.
      /// </summary>
      private BackgroundTask DetermineGen3RollupType(string guid)
      {
         if (AccountSettings.RetentionEnabled)
         {
            return new RollUp2(guid);
         }
         else
         {
            return new Gen3.RollUp(guid);
         }
      }

      public override void Dispose()
      {
         base.Dispose();
         // Cleared here to match the constructor, which set it to true.
         SSGlobals.IsRollupActive = false;
         // isTaskDone is set by the bail-out when no keys are cached, by the window closing and by
         // a normal finish. The Terminated returns in Execute don't set it, so a termination at
         // those points leaves LastRollupTime unchanged.
         if (isTaskDone)
         {
            SSGlobals.Settings.LastRollupTime = DateTime.UtcNow;
         }
      }
   }
}
