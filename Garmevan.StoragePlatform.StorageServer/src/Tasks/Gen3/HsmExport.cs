/*
 * Exports one backup, chosen by date, into an HSM target folder. It reads the backup's layout,
 * gathers the index files the layout lists, hands them to the inherited payload export and copies
 * the account settings beside the result. Both constructors end in InitialiseHsm, which fixes the
 * activity type and the tasks that may not run alongside. Execute resolves the backup and target,
 * builds a per-account output path and calls CopyToHsm, which queues an HsmEventArgs event once
 * the export has been attempted and updates the exported size and count only on success.
 */
using Garmevan.StoragePlatform.Common.Enums;
using static Garmevan.StoragePlatform.Common.Globals;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Renvinex.Utilities.FileSystem;
using Garmevan.StoragePlatform.Indexing;
using Garmevan.StoragePlatform.StorageServer.Interface;
using Garmevan.StoragePlatform.Common.Events;
using Garmevan.StoragePlatform.Indexing.Gen3;
using Renvinex.Utilities;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.Strings;
using Garmevan.StoragePlatform.StorageServer.Properties;
using NLog;
using Renvinex.Utilities.Collections;

namespace Garmevan.StoragePlatform.StorageServer.Tasks.Gen3
{
    /// <summary>
    /// Task for Exporting all files for a backup date in a HSM compatible format.
    /// </summary>
    public class HsmExport : PayloadExport
    {
        /// <summary>
        /// Set by the first constructor, or for a resumed task looked up in Execute from the
        /// BackupDate parameter.
        /// </summary>
        BackupInfo backupInfo;
        /// <summary>
        /// Read from settings in Execute and used here only to report whether Tar was chosen.
        /// </summary>
        HsmFormat hsmFormat;
        string hsmTarget;

        /// <summary>
        /// Initializes a new instance of the <see cref="StoragePlatform.StorageServer.Tasks.Gen3.HsmExport"/> class.
        /// </summary>
        /// <param name="accountGuid">Account Guid</param>
        /// <param name="backupInfo">Backup date to be moved.</param>
        public HsmExport(string accountGuid, BackupInfo backupInfo, string targetLocation = "")
        {
            this.backupInfo = backupInfo;
            this.hsmTarget = targetLocation;
            this.Initialise(accountGuid);
            this.InitialiseHsm();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:StoragePlatform.StorageServer.Tasks.Gen3.HsmExport"/> class.
        /// </summary>
        /// <param name="taskFile">File containing the saved task.</param>
        public HsmExport(System.IO.FileStream taskFile) : base(taskFile)
        {
            this.InitialiseHsm();
        }

        /// <summary>
        /// Purge and Rollup are always blocked while this task runs; backup, restore, mirror index
        /// sync and data verification are blocked only when the matching Prohibit...AndRollups
        /// setting is on.
        /// </summary>
        private void InitialiseHsm()
        {
            this.activityType = ActivityType.HsmExport;
            LogContext["color"] = BaseSettings.RollupColor;

            if (SSGlobals.Settings.ProhibitConcurrentBackupsAndRollups)
            {
                this.ProhibitedConcurrentTasks.Add(ActivityType.Backup);
            }

            if (SSGlobals.Settings.ProhibitConcurrentRestoreAndRollups)
            {
                this.ProhibitedConcurrentTasks.Add(ActivityType.Restore);
            }

            if (SSGlobals.Settings.ProhibitConcurrentMirrorAndRollups)
            {
                this.ProhibitedConcurrentTasks.Add(ActivityType.MirrorSyncIndex);
            }

            if (SSGlobals.Settings.ProhibitConcurrentDataVerificationAndRollups)
            {
                this.ProhibitedConcurrentTasks.Add(ActivityType.DataVerification);
            }

            this.ProhibitedConcurrentTasks.Add(ActivityType.Purge);
            this.ProhibitedConcurrentTasks.Add(ActivityType.Rollup);
        }

        /// <summary>
        /// Human readable task description to be displayed in log.
        /// </summary>
        /// <returns>Text string describing the task.</returns>
        public override string GetTaskDescription()
        {
            return "Hsm Export";
        }

        /// <summary>
        /// Exceute the task.
        /// </summary>
        public override void Execute()
        {
            // Returns before base.Execute and without setting isTaskDone, in line with the
            // retry-later message.
            if (this.dataKey == null)
            {
                LogDebug("Encryption key not available, retry later.");
                return;
            }

            base.Execute();

            // A resumed task has no BackupInfo, so the date comes from the BackupDate parameter; a
            // missing parameter marks the task done before throwing, and a date with no matching
            // backup ends the task with an error log.
            if (this.backupInfo == null)
            {
                string date;
                if ((this.taskParams == null) || !this.taskParams.TryGetValue("BackupDate", out date))
                {
                    this.isTaskDone = true;
                    throw new Exception("BackupDate not set");
                }

                DateTime backupDate = date.ToDateTime();

                this.backupInfo = BackupInfo.FindBackup(this.BackupDir, backupDate, false);

                if (this.backupInfo == null)
                {
                    this.LogError(Resources.There_is_no_backup_matching_date_x, backupDate);
                    this.isTaskDone = true;
                    return;
                }
            }

            if (this.taskParams != null)
            {
                this.taskParams.TryGetValue("Target", out this.hsmTarget);
            }

            // An empty target, whether from the constructor default or the parameters, falls back
            // to the configured HsmExportFolder.
            if (this.hsmTarget.IsNullOrEmpty())
            {
                this.hsmTarget = SSGlobals.Settings.HsmExportFolder;
            }
            
            string backupFileName = this.backupInfo.Date.ToFileName();
            // Directory separators in the account group become dots, so the group forms a single
            // folder name; the result is <group>_<AccountName>/<AccountGuid>/<backup date as file
            // name> under the target.
            string outputFolder = $"{this.accountSettings.AccountGroup.LocalizeSeparators().Replace(Path.DirectorySeparatorChar, '.')}_{this.accountSettings.AccountName}{Path.DirectorySeparatorChar}{this.AccountGuid}{Path.DirectorySeparatorChar}{backupFileName}";
            this.OutputPath = Formatting.CombinePath(this.hsmTarget, outputFolder);
            this.hsmFormat = SSGlobals.Settings.HsmExportFormat;

            Directory.CreateDirectory(this.OutputPath);

            this.message = "Moving backup to HSM";
            LogDebug(this.message);

            byte[] dataKey;
            // The cache is keyed by the hex SHA-1 of the account Guid; a found key is passed on as
            // its SHA-256 hash, and otherwise dataKey is passed as the lookup left it.
            if (SSGlobals.DataKeyCache.TryGetValue(this.AccountGuid.ToSHA1Hash().ToHex(), out dataKey) && (dataKey != null))
            {
                dataKey = dataKey.ToSHA256Hash();
            }

            // On failure the partly written output folder is removed and isTaskDone is set false,
            // so no half-finished export is left behind.
            if (!this.CopyToHsm(dataKey))
            {
                LogDebug("Delete contents of {0}", this.OutputPath);
                Storage.FileSystem.DeleteDirectory(OutputPath);
                this.isTaskDone = false;
                return;
            }

            this.message = "Finished exporting backup to HSM";
            LogInfo("Backup exported to HSM location {0}", OutputPath);

            // BackupOperator is nullable, and only an explicit true adds the note to the log and
            // to ReadMe.txt in the output folder.
            if (this.accountSettings.BackupOperator.HasValue)
            {
                if (this.accountSettings.BackupOperator.Value)
                {
                    LogInfo("Note that the account was using Backup Operator mode when the data was backed up.");

                    "Note that the account was using Backup Operator mode when the data was backed up.".SaveToFile(Formatting.CombinePath(this.OutputPath, "ReadMe.txt"));
                }
            }

            this.isTaskDone = true;
        }

        /// <summary>
        /// Returns false when the layout yields no index files or when ExportPayload reports
        /// failure; exceptions from ExportPayload or the settings copy propagate after the finally
        /// block.
        /// </summary>
        private bool CopyToHsm(byte[] userKey)
        {
            string backupFolder = Formatting.CombinePath(this.BackupDir, this.backupInfo.FileName);
            BackupLayout layout = this.GetLayoutInfo(userKey, backupFolder);

            List<string> indexFiles = GetIndexFilesFromLayout(layout);

            if (!indexFiles.Any())
            {
                this.LogWarn(Resources.Could_not_find_any_index_files_in_x, backupFolder);
                return false;
            }

            try
            {
                if (!this.ExportPayload(this.backupInfo, layout, indexFiles))
                {
                    return false;
                }

                Storage.CopyFile(Formatting.CombinePath(this.AccountDir, "Settings.txt"), Formatting.CombinePath(this.outputPath, "Settings.txt"), false);
            }
            finally
            {
                // Runs whenever the try block was entered, including after a false return or an
                // exception, so the event reports FilesSent and TotalSize as far as the export
                // got.
                ISSEventManager eventManager = this.ssFactory.CreateEventManager();
                var eventData = new HsmEventArgs
                {
                    AccountGuid = this.AccountGuid,
                    AccountId = this.accountSettings?.AccountId,
                    GroupId = this.accountSettings?.GroupId,
                    FileCount = this.FilesSent,
                    FullFilesComp = this.TotalSize,
                    RollUpDate = this.backupInfo.Date,
                    TarEnabled = this.hsmFormat == HsmFormat.Tar,
                    Format = SSGlobals.Settings.HsmExportFormat.ConvertToString(),
                    Location = this.OutputPath
                };
                eventManager.QueueEvent(eventData);
            }

            // Reached only on success, so failed exports never add to HSMExportedSize or
            // HSMExportedCount.
            if (this.LocalSettings != null)
            {
                this.LocalSettings.HSMExportedSize += this.TotalSize;
                this.LocalSettings.HSMExportedCount++;
            }

            return true;
        }
        
        /// <inheritdoc />
        protected override void UpdateOutputBackupInfo(BackupInfo outputBackupInfo)
        {
            base.UpdateOutputBackupInfo(outputBackupInfo);

            // Applied after the base update, so these two flags override whatever the base set.
            outputBackupInfo.IsHsm = true;
            outputBackupInfo.IsOnline = true;
        }
    }
}
