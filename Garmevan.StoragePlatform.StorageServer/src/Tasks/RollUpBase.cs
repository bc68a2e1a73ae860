using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Events;
using Garmevan.StoragePlatform.Indexing;
using Garmevan.StoragePlatform.StorageServer.Properties;
using Garmevan.StoragePlatform.StorageServer.SingleInstanceStorage;
using Renvinex.StoragePlatform.Indexing;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.StorageServer.Tasks
{
    /// <summary>
    /// The roll-up of one account: the backups that its policy no longer keeps are removed, the
    /// references their files made are taken from the data index, and the data that nothing
    /// references any more is deleted. The policies and the index formats differ per generation.
    /// </summary>
    public abstract class RollUpBase : BackgroundTask
    {
        protected RollUpBase(FileStream taskFile) : base(taskFile)
        {
            Init();
        }

        /// <summary>A roll-up of the account outside the task queue (as the roll-up of all accounts runs it).</summary>
        protected RollUpBase(string accountGuid)
        {
            taskParams = new Dictionary<string, string> { { "AccountGuid", accountGuid } };
            Init();
            Initialise(accountGuid);
        }

        /// <summary>Gets whether the last run removed any backup.</summary>
        public bool PerformedWork { get; private set; }

        private void Init()
        {
            activityType = ActivityType.RollUp;
            LogContext["color"] = Common.Globals.BaseSettings.RollupColor;
            if (SSGlobals.Settings.ProhibitConcurrentBackupsAndRollups)
            {
                ProhibitedConcurrentTasks.Add(ActivityType.Backup);
            }

            if (SSGlobals.Settings.ProhibitConcurrentRestoreAndRollups)
            {
                ProhibitedConcurrentTasks.Add(ActivityType.Restore);
            }

            if (SSGlobals.Settings.ProhibitConcurrentMirrorAndRollups)
            {
                ProhibitedConcurrentTasks.Add(ActivityType.MirrorSyncIndex);
            }

            if (SSGlobals.Settings.ProhibitConcurrentDataVerificationAndRollups)
            {
                ProhibitedConcurrentTasks.Add(ActivityType.DataVerification);
            }

            ProhibitedConcurrentTasks.Add(ActivityType.IntegrityCheck);
        }

        public override string GetTaskDescription() => Resources.RollingUp_x.FormatWith(GroupAccountName);

        /// <summary>True when the policy no longer keeps some of the account's backups.</summary>
        protected bool IsRollUpRequired(bool logDetails)
        {
            List<BackupInfo> toRemove = SelectBackupsToRemove(BackupInfo.GetBackups(BackupDir).OrderBy(backup => backup.Date).ToList());
            if (logDetails)
            {
                LogTrace("{0} of the account's backups are past its policy", toRemove.Count);
            }

            return toRemove.Count > 0;
        }

        /// <summary>The backups (oldest first) that the policy does not keep.</summary>
        protected abstract List<BackupInfo> SelectBackupsToRemove(List<BackupInfo> backups);

        /// <summary>The file entries of one backup.</summary>
        protected abstract IEnumerable<LogicalFileEntry> GetFileEntries(BackupInfo backup);

        public override void Execute()
        {
            if (dataKey == null)
            {
                LogDebug("Encryption key not available, retry later.");
                return;
            }

            base.Execute();
            if (Terminated)
            {
                return;
            }

            List<BackupInfo> backups = BackupInfo.GetBackups(BackupDir).OrderBy(backup => backup.Date).ToList();
            if (taskParams.GetValueOrDefault("OnlyUpdateReferences", false))
            {
                UpdateReferences(backups);
                return;
            }

            List<BackupInfo> toRemove = SelectBackupsToRemove(backups);
            if (toRemove.Count == 0)
            {
                LogDebug("No backups need to be rolled up");
                isTaskDone = true;
                return;
            }

            int deleted;
            PerformedWork = true;
            using (DataIndex dataIndex = GetValidDataIndex(GetType().Name))
            {
                foreach (BackupInfo backup in toRemove)
                {
                    if (Terminated)
                    {
                        break;
                    }

                    SetMessageAndLog(Resources.Rolling_up_files_backed_up_on_x, backup.Date.ToString("yyyy-MM-dd HH:mm:ss"));
                    foreach (LogicalFileEntry file in GetFileEntries(backup))
                    {
                        if (!file.Thumbprint.IsEmpty)
                        {
                            dataIndex.RemoveReference(file);
                        }
                    }

                    if (Directory.Exists(backup.FullPath))
                    {
                        Renvinex.Utilities.Storage.FileSystem.DeleteDirectory(backup.FullPath);
                    }
                    else
                    {
                        Renvinex.Utilities.Storage.DeleteFile(backup.FullPath);
                    }
                }

                deleted = DeleteOrphanFiles(dataIndex);
                dataIndex.SaveToFile(this);
            }

            SSGlobals.Settings.LastRollupTime = DateTime.UtcNow;
            ssFactory.CreateEventManager().QueueEvent(new RollUpEventArgs
            {
                AccountGuid = AccountGuid,
                AccountId = accountSettings?.AccountId,
                GroupId = accountSettings?.GroupId
            });
            LogInfo("{0} rolled up, {1} removed", toRemove.Count.QuantStr("backup"), deleted.QuantStr(Resources.file));
            QueueCalculateOnDiskFootprint();
            isTaskDone = !Terminated;
        }

        /// <summary>
        /// The roll-up a data erasure queues (OnlyUpdateReferences): no backup is removed, the
        /// references of the data index are counted again from the files the backups still list
        /// (erased items no longer do), with the files patches are made against, and the data that
        /// nothing references any more is deleted.
        /// </summary>
        private void UpdateReferences(List<BackupInfo> backups)
        {
            int deleted;
            using (DataIndex dataIndex = GetValidDataIndex(GetType().Name))
            {
                var counts = new Dictionary<Thumbprint, ReferenceCounts>(Thumbprint.Comparer);
                void Count(Thumbprint thumbprint, bool asPatchBase)
                {
                    InstanceEntry entry = thumbprint.IsEmpty ? null : dataIndex.GetEntry(thumbprint);
                    if (entry == null)
                    {
                        return;
                    }

                    if (!counts.TryGetValue(thumbprint, out ReferenceCounts count))
                    {
                        counts[thumbprint] = count = new ReferenceCounts(entry);
                        Count(entry.PrePatchThumbprint, true);
                    }

                    if (asPatchBase)
                    {
                        count.PatchCount++;
                    }
                    else
                    {
                        count.ChangedCount++;
                    }
                }

                foreach (BackupInfo backup in backups)
                {
                    foreach (LogicalFileEntry file in GetFileEntries(backup))
                    {
                        Count(file.Thumbprint, false);
                    }
                }

                dataIndex.UpdateReferenceCounts(counts.Values);
                deleted = DeleteOrphanFiles(dataIndex);
                dataIndex.SaveToFile(this);
            }

            LogInfo("References updated, {0} removed", deleted.QuantStr(Resources.file));
            QueueCalculateOnDiskFootprint();
            isTaskDone = !Terminated;
        }

        /// <summary>
        /// The roll-up window of the account settings: with RollupMonthly the last backup of each
        /// past month and every backup of this month stay; otherwise, once there are more than
        /// RollupWindowMax backups, the oldest go until RollupWindowMin remain. The newest backup
        /// always stays.
        /// </summary>
        protected List<BackupInfo> SelectByRollupWindow(List<BackupInfo> backups)
        {
            if (backups.Count < 2)
            {
                return new List<BackupInfo>();
            }

            if (AccountSettings.RollupMonthly)
            {
                DateTime thisMonth = new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1);
                var keep = new HashSet<BackupInfo>(backups
                    .Where(backup => backup.Date < thisMonth)
                    .GroupBy(backup => new DateTime(backup.Date.Year, backup.Date.Month, 1))
                    .Select(month => month.Last()));
                return backups.Where(backup => backup.Date < thisMonth && !keep.Contains(backup)).ToList();
            }

            int min = Math.Max(1, AccountSettings.RollupWindowMin);
            return backups.Count > AccountSettings.RollupWindowMax ? backups.Take(backups.Count - min).ToList() : new List<BackupInfo>();
        }
    }
}
