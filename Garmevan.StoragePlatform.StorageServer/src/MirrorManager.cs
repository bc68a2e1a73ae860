using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Indexing;
using Garmevan.StoragePlatform.StorageServer.Interface;
using Garmevan.StoragePlatform.StorageServer.Properties;
using Garmevan.StoragePlatform.StorageServer.Structs;
using NLog;
using Renvinex.Utilities;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.StorageServer
{
    /// <summary>
    /// The mirror server's side of mirroring: which accounts a home server mirrors here, their state,
    /// the data index and hash map it sends, and which accounts a mirror task is busy with.
    /// </summary>
    public class MirrorManager : IMirrorManager
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>Accounts a mirror task is running for, with the id of that task.</summary>
        private static readonly ConcurrentDictionary<string, Guid> busyAccounts = new ConcurrentDictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);

        private readonly IAccountManager accountManager;
        private readonly ISSTaskManager taskManager;
        private readonly ISSTelemetryHelper telemetryHelper;

        public MirrorManager(IAccountManager accountManager, ISSTaskManager taskManager, ISSTelemetryHelper telemetryHelper)
        {
            this.accountManager = accountManager;
            this.taskManager = taskManager;
            this.telemetryHelper = telemetryHelper;
        }

        public List<string> GetMirrorAccounts(CallContext callContext) =>
            accountManager.GetAccountGuidsMirroredByMirrorUser(callContext.UserName).ToList();

        public MirrorAccountStatus GetMirrorAccountStatus(string accountGuid)
        {
            var status = new MirrorAccountStatus { AccountVer = accountManager.GetAccountVersion(accountGuid) };
            string backupsDir = accountManager.GetAccountDirectory(accountGuid).CombinePath("Backups");
            if (Directory.Exists(backupsDir))
            {
                BackupInfo last = BackupInfo.GetBackups(backupsDir).LastOrDefault();
                status.LastBackupDate = last?.Date;
                status.IsLastBackupRollup = last != null && last.IsRollup;
            }

            status.LastBriefDate = accountManager.GetLastBriefDate(accountGuid);
            if (SSGlobals.DataKeyCache.TryGetValue(accountGuid, out byte[] dataKey))
            {
                status.DataKey = dataKey;
            }

            return status;
        }

        /// <summary>Queues a mirror of all accounts into a folder (a catch-up), for carrying to the mirror server.</summary>
        public void StartMirrorCatchup(string destPath, CallContext callContext)
        {
            if (SSGlobals.IsMirrorActive)
            {
                throw new InvalidOperationException(Resources.Mirror_catch_up_cannot_be_started_because_a_mirror_task_is_currently_in_progress);
            }

            logger.Info(Resources.Initiating_Mirror_Catch_up);
            taskManager.QueueTask(StorageServerTasks.Mirror, "Mirror", new Dictionary<string, string>
            {
                { "MirrorStartType", "MirrorCatchup" },
                { "CatchupDir", destPath },
                { "InitiatedBy", callContext?.UserName }
            });
        }

        /// <summary>Queues the import of a catch-up folder written by the home server.</summary>
        public void ReceiveMirrorCatchup(string sourcePath)
        {
            logger.Info(Resources.Initiating_Mirror_Catch_up_receive);
            taskManager.QueueTask(StorageServerTasks.MirrorReceiveCatchup, null, new Dictionary<string, string> { { "CatchupDir", sourcePath } });
        }

        public DataStorageStatus GetDataStorageStatus() => telemetryHelper.GetDataStorageStatus();

        public void SaveDataIndex(string accountGuid, Stream stream)
        {
            logger.Debug(Resources.Saving_data_index_file_for_account_x, accountGuid);
            SaveDataFile(accountGuid, "DataIndex.dat", stream);
        }

        public void SaveHashMap(string accountGuid, Stream stream)
        {
            logger.Debug(Resources.Saving_hash_map_file_for_account_x, accountGuid);
            SaveDataFile(accountGuid, "HashMap.dat", stream);
        }

        /// <summary>Writes the stream to a temporary file in the account's Data folder, then puts it in place.</summary>
        private void SaveDataFile(string accountGuid, string fileName, Stream stream)
        {
            string dataDir = accountManager.GetAccountDirectory(accountGuid).CombinePath("Data");
            Directory.CreateDirectory(dataDir);
            string path = dataDir.CombinePath(fileName);
            string tempPath = path + ".tmp";
            using (FileStream file = File.Create(tempPath))
            {
                stream.CopyTo(file);
            }

            File.Move(tempPath, path, true);
        }

        public bool MirrorTaskBusy(string accountGuid) => busyAccounts.ContainsKey(accountGuid);

        /// <summary>Queues the import of received index files; the account stays busy until that task completes.</summary>
        public Guid QueueImportIndexFiles(string accountGuid)
        {
            Guid taskId = taskManager.QueueTask(StorageServerTasks.CopyReceive, accountGuid);
            MirrorTaskStarted(accountGuid, taskId);
            return taskId;
        }

        public void MirrorTaskStarted(string accountGuid, Guid taskId) => busyAccounts[accountGuid] = taskId;

        /// <summary>Ends the busy state of the account, when it is the given task that holds it.</summary>
        public void MirrorTaskCompleted(string accountGuid, Guid taskId) =>
            ((ICollection<KeyValuePair<string, Guid>>)busyAccounts).Remove(new KeyValuePair<string, Guid>(accountGuid, taskId));
    }
}
