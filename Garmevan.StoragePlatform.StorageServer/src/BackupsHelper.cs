/*
 * For one account, finds the oldest backup or archive in the account's Backups folder whose
 * finalisation is pending, and queues one finalise task for it with its date. Each call queues at
 * most one task and returns true only when it queued one. The Backups folder is found through
 * SSFactory.Instance's account manager, while the task manager comes from the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Indexing;
using Garmevan.StoragePlatform.StorageServer.Interface;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.StorageServer
{
    /// <summary>Finds the backups and archives whose data has arrived but that are not finalised yet, and queues their finalisation.</summary>
    public class BackupsHelper : IBackupsHelper
    {
        private readonly ISSTaskManager taskManager;

        public BackupsHelper(ISSTaskManager taskManager)
        {
            this.taskManager = taskManager;
        }

        private static string GetBackupsDir(string accountGuid) =>
            SSFactory.Instance.CreateAccountManager().GetAccountDirectory(accountGuid).CombinePath("Backups");

        /// <summary>
        /// Sorting by date ascending and taking the first gives the oldest pending backup, or null
        /// when none is pending. For example, pending backups on day 3 and day 5 give day 3.
        /// </summary>
        public BackupInfo GetBackupInfoToFinalize(string accountGuid) =>
            BackupInfo.GetBackups(GetBackupsDir(accountGuid), includePendingIndexes: true)
                .Where(backup => backup.IsFinalizePending)
                .OrderBy(backup => backup.Date)
                .FirstOrDefault();

        public bool CheckForBackupsToFinalize(string accountGuid)
        {
            BackupInfo backup = GetBackupInfoToFinalize(accountGuid);
            if (backup == null)
            {
                return false;
            }

            // The date goes in as Conversion.ToFileName text under the BackupDate key, so the
            // task's arguments name the one backup chosen above.
            taskManager.QueueTask(StorageServerTasks.BackupFinalise, accountGuid,
                new Dictionary<string, string> { { "BackupDate", Conversion.ToFileName(backup.Date) } });
            return true;
        }

        public bool CheckForArchivesToFinalize(string accountGuid)
        {
            ArchiveInfo archive = BackupInfo.GetArchives(GetBackupsDir(accountGuid))
                .Where(a => a.IsFinalizePending)
                .OrderBy(a => a.Date)
                .FirstOrDefault();
            if (archive == null)
            {
                return false;
            }

            taskManager.QueueTask(StorageServerTasks.ArchiveFinalise, accountGuid,
                new Dictionary<string, string> { { TaskParameterNames.ARCHIVEDATE, Conversion.ToFileName(archive.Date) } });
            return true;
        }
    }
}
