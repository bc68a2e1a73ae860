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
    /// The integrity check of an account, for both generations: counts the references that the
    /// account's backup indexes make to each data file, checks each referenced file on disk, and
    /// reports the missing ones. With FixErrors (and when it rebuilds the data index for another
    /// task) the data index is replaced by the one built here. The generations differ only in how
    /// a backup's file entries are read and how a data file on disk is checked.
    /// </summary>
    public abstract class IntegrityCheckBase : BackgroundTask
    {
        protected IntegrityCheckBase(FileStream taskFile) : base(taskFile)
        {
            Init();
        }

        protected IntegrityCheckBase(Dictionary<string, string> taskParams) : base(taskParams)
        {
            Init();
            Initialise(taskParams["AccountGuid"]);
        }

        private void Init()
        {
            activityType = ActivityType.IntegrityCheck;
            LogContext["color"] = Common.Globals.BaseSettings.IntegrityColor;
            ProhibitedConcurrentTasks.Add(ActivityType.IntegrityCheck);
            ProhibitedConcurrentTasks.Add(ActivityType.Backup);
            ProhibitedConcurrentTasks.Add(ActivityType.RollUp);
        }

        protected bool FixErrors => RebuildingDataIndex || taskParams.GetValueOrDefault("FixErrors", false);

        public override string GetTaskDescription() => Resources.Integrity_Check + (FixErrors ? " " + Resources.with_Fixes : string.Empty);

        /// <summary>The file entries of one backup.</summary>
        protected abstract IEnumerable<LogicalFileEntry> GetFileEntries(BackupInfo backup);

        /// <summary>Checks the data file of an entry on disk and brings the entry in line with it.</summary>
        protected abstract void SyncWithFileOnDisk(DataIndex dataIndex, InstanceEntry entry, string globalDir);

        public override void Execute()
        {
            if (dataKey == null)
            {
                LogWarn(Resources.Unable_to_perform_an_integrity_check_without_an_encryption_key);
                return;
            }

            // The rebuild that another task asks for (Base.RebuildDataIndex) runs inside that task,
            // which already holds the account and its conversion stage, so it does not log in again.
            if (!RebuildingDataIndex)
            {
                base.Execute();
            }

            if (Terminated)
            {
                return;
            }

            string singleBackup = taskParams.GetValueOrDefault("SingleBackup", (string)null);
            List<BackupInfo> backups = BackupInfo.GetBackups(BackupDir)
                .Where(backup => singleBackup.IsNullOrEmpty() || Conversion.ToFileName(backup.Date) == singleBackup)
                .ToList();
            if (backups.Count == 0)
            {
                LogInfo(Resources.There_are_no_client_indexes_to_check);
                isTaskDone = true;
                return;
            }

            // Each appearance of a file in a backup is one reference to its data.
            var references = new Dictionary<Thumbprint, KeyValuePair<int, LogicalFileEntry>>(Thumbprint.Comparer);
            StartProgress(backups.Count, true, Resources.Integrity_Check);
            for (int i = 0; i < backups.Count; i++)
            {
                SetMessageAndLog(Resources.Checking_client_index_x_of_y, (i + 1).ToString(), backups.Count.ToString());
                backups[i].DataKey = dataKey;
                foreach (LogicalFileEntry file in GetFileEntries(backups[i]))
                {
                    if (Terminated)
                    {
                        return;
                    }

                    if (file.Thumbprint.IsEmpty)
                    {
                        continue;
                    }

                    references.TryGetValue(file.Thumbprint, out var known);
                    references[file.Thumbprint] = new KeyValuePair<int, LogicalFileEntry>(known.Key + 1, known.Value is PhysicalFileEntry ? known.Value : file);
                }

                AdvancePositionThreadSafe(1);
            }

            SetMessageAndLog(Resources.Building_data_index);
            var dataIndex = new DataIndex(DataDir, dataKey);
            foreach (var reference in references)
            {
                LogicalFileEntry file = reference.Value.Value;
                dataIndex.AddReference(reference.Key, reference.Value.Key, file.LocalSize, file.LocalCrc, file.GetPrePatchThumbprint(), false, true, false);
            }

            // Small files lie in the account's small file container under the hash of their name;
            // the entries of the rebuilt index are pointed at them before they are checked on disk.
            var smallFiles = new Dictionary<byte[], long>(HashComparer.Instance);
            if (File.Exists(Path.Combine(DataDir, "SmallFiles.A5Files")))
            {
                using (var container = new SmallFileContainer(DataDir, FileAccess.Read))
                {
                    foreach (SmallFileSegment segment in container.ReadAllSmallFiles())
                    {
                        SmallFileSegmentVersion version = segment.GetVersion();
                        if (version == SmallFileSegmentVersion.DataFile || version == SmallFileSegmentVersion.DataFileV2)
                        {
                            smallFiles[segment.DataBuffer.Range(2, segment.DataBuffer[1])] = segment.VolumeId;
                        }
                    }
                }
            }

            var missing = new List<InstanceEntry>();
            StartProgress(references.Count, true, Resources.file);
            foreach (InstanceEntry entry in dataIndex.GetAllEntries())
            {
                if (Terminated)
                {
                    return;
                }

                if (smallFiles.TryGetValue(entry.Thumbprint.GetHashForFileName(), out long volumeId))
                {
                    entry.IsSmallFile = true;
                    entry.VolumeId = volumeId;
                }

                SyncWithFileOnDisk(dataIndex, entry, GlobalDataDir);
                if (!entry.PresentOnDisk && entry.TotalReferenceCount > 0)
                {
                    missing.Add(entry);
                }

                AdvancePositionThreadSafe(1);
            }

            if (missing.Count > 0)
            {
                EncounteredErrors = true;
                LogWarn(missing.Count == 1 ? Resources.There_is_1_missing_file : Resources.There_are_x_missing_files, missing.Count.ToString());
                foreach (InstanceEntry entry in missing)
                {
                    LogDebug(Resources.File_is_not_present_on_disk_x, entry.Thumbprint.ToShortString(true));
                }
            }

            if (FixErrors)
            {
                dataIndex.SaveToFile(this);
                LogInfo(Resources.Completed_data_index_rebuild);
            }
            else if (missing.Count > 0)
            {
                LogWarn(Resources.There_were_one_or_more_errors_detected_but_fixes_were_disabled);
            }

            dataIndex.Dispose();

            if (!RebuildingDataIndex)
            {
                ssFactory.CreateEventManager().QueueEvent(new IntegrityEventArgs
                {
                    AccountGuid = AccountGuid,
                    AccountId = accountSettings?.AccountId,
                    GroupId = accountSettings?.GroupId,
                    Type = IntegrityCheckLevel.Standard,
                    Fixes = FixErrors
                });
            }

            isTaskDone = true;
        }
    }
}
