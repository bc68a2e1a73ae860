/*
 * Merges one Generation 3 account's stored data and backups into another account that sits beside
 * it under the same parent directory. Execute first checks the parameters and works out the
 * target's data key. It then opens a hidden MergeTargetTask on the target account and runs three
 * stages in order: hard-linking large files, copying the small files the target lacks, and linking
 * backup folders whose layouts are re-saved with target keys. Stopping the inner task also stops
 * this task, which checks Terminated between stages, and a finished merge queues an integrity
 * check on the target.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;
using static Garmevan.StoragePlatform.Common.Globals;
using Garmevan.StoragePlatform.Indexing;
using Garmevan.StoragePlatform.Indexing.Gen3;
using Garmevan.StoragePlatform.StorageServer.Interface;
using Garmevan.StoragePlatform.StorageServer.Properties;
using Garmevan.StoragePlatform.StorageServer.SingleInstanceStorage;
using NLog;
using Renvinex.Utilities;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.Exceptions;
using Renvinex.Utilities.FileSystem;
using Renvinex.Utilities.Streams;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.StorageServer.Tasks.Gen3
{
  public class MergeAccount : BackgroundTaskGen3
  {
    private string targetAccountDir;
    private string targetAccountGuid;
    private AccountSettings targetAccountSettings;
    /// <summary>
    /// Target account data key, set by ValidateParameters and added to each merged backup layout's
    /// key table in MergeIndexes.
    /// </summary>
    private byte[] targetDataKey;
    private LocalSettings targetLocalSettings;

    internal MergeAccount(FileStream fileStream) : base(fileStream)
    {
      LogContext["color"] = BaseSettings.AccountMigrationColor;
      activityType = ActivityType.Custom_MergeAccount;
      exclusiveTask = true;
    }

    public override void Execute()
    {
      base.Execute();
      // A failed check ends the task as done with errors before any file is linked or copied.
      if (!ValidateParameters())
      {
        isTaskDone = true;
        EncounteredErrors = true;
        return;
      }
      // The helper task supplies the target's data and global directories, data index and backup
      // directory; it is disposed after stage 3, before the integrity check is queued.
      using (MergeTargetTask mergeTargetTask = new MergeTargetTask(this))
      {
        mergeTargetTask.Execute();
        LogInfo("Merging data into account {0} ({1})", mergeTargetTask.GroupAccountName, mergeTargetTask.AccountGuid);
        // The source index stays open for stages 1 and 2 only; stage 3 works from backup
        // directories instead.
        using (DataIndex validDataIndex = GetValidDataIndex("MergeAccount"))
        {
          MergeLargeFiles(validDataIndex, mergeTargetTask);
          if (Terminated) return;
          MergeSmallFiles(validDataIndex, mergeTargetTask);
        }
        if (Terminated) return;
        MergeIndexes(mergeTargetTask);
      }
      if (Terminated) return;
      QueueIntegrityCheckOnTarget();
      isTaskDone = true;
    }

    private bool ValidateParameters()
    {
      if (dataKey == null)
      {
        LogError("Unable to perform an account merge without an encryption key");
        return false;
      }
      targetAccountGuid = taskParams.GetValueOrDefault("TargetAccountGuid");
      if (targetAccountGuid.IsNullOrEmpty())
      {
        LogError("Unable to perform account merge: TargetAccountGuid required");
        return false;
      }
      // The target directory is the source account directory's sibling named by the target GUID,
      // which keeps both on one volume so hard links can be made.
      targetAccountDir = AccountDir?.GetParentDir()?.CombinePath(targetAccountGuid);
      if (!Storage.FileSystem.DirectoryExists(targetAccountDir))
      {
        LogError("Unable to perform account merge: Target account directory not found on the same volume [{0}]", targetAccountDir);
        return false;
      }
      targetAccountSettings = new AccountSettings(targetAccountDir.CombinePath("Settings.txt"));
      targetLocalSettings = new LocalSettings(targetAccountDir.CombinePath("LocalSettings.txt"));
      // A fixed key in the target's Settings.txt wins; LocalSettings.txt is used only when that is
      // null.
      var targetFixedKey = targetAccountSettings.FixedKey ?? targetLocalSettings.FixedKey;
      if (targetFixedKey.IsNullOrEmpty())
      {
        LogError("Unable to perform account merge: Target account does not have a fixed key");
        return false;
      }
      if (AccountSettings.Generation < 3)
      {
        LogError("Unable to perform account merge: Account should be in Generation 3 format");
        return false;
      }
      if (targetAccountSettings.Generation < 3)
      {
        LogError("Unable to perform account merge: Target account should be in Generation 3 format");
        return false;
      }
      // The cache is keyed by the hex SHA-1 of the source account GUID; the cached key is what
      // unlocks the target's fixed key below.
      if (!SSGlobals.DataKeyCache.TryGetValue(accountGuid.ToSHA1Hash().ToHex(), out var key))
      {
        LogError("Unable to perform account merge: Unable to find cached encryption key");
        return false;
      }
      if (!SPUtils.TryGetDataKey(targetFixedKey, targetAccountGuid, key, out targetDataKey, out var _))
      {
        LogError("Unable to perform account merge: Target account does not have a matching encryption key");
        return false;
      }
      return true;
    }

    private void MergeLargeFiles(DataIndex dataIndex, Base targetTask)
    {
      // Large files live as separate bucket files named from the thumbprint hash, so they can be
      // linked rather than copied.
      var entriesToMerge = dataIndex.GetAllEntriesWhere(entry => entry.IsSmallFile == false);

      var targetDataDir = targetAccountDir.CombinePath("Data");
      var targetGlobalDir = targetTask.GlobalDataDir;
      // Export keys are gathered only when the target has a global data directory; the list is
      // sized for the non-patch entries.
      var requiredKeys = targetGlobalDir != null ? new List<byte[]>(entriesToMerge.Count(entry => entry.IsPatch == false)) : null;

      SetMessageAndLog("Stage 1 of 3 - Merging {0}", entriesToMerge.Count.QuantStr(Resources.large_file));
      StartProgress(entriesToMerge.Count, true, Resources.file, true);

      foreach (InstanceEntry entry in entriesToMerge)
      {
        AdvanceItemPositionThreadSafe(1);

        var fileHash = entry.Thumbprint.GetHashForFileName();
        var fileName = Storage.GetBucketFileName(fileHash);
        var source = DataDir.CombinePath(fileName);
        var destination = targetDataDir.CombinePath(fileName);

        // Only files whose link was created and which are not patches are queued for export; an
        // entry whose link fails is skipped without logging.
        if (Storage.FileSystem.CreateHardLink(source, destination) && entry.IsPatch == false)
          requiredKeys?.Add(fileHash);
      }

      StopProgress();
      // Export to the global store is queued once, after every link has been attempted.
      if (requiredKeys != null)
        targetTask.QueueExportToGlobal(requiredKeys);
    }

    private void MergeSmallFiles(DataIndex dataIndex, Base targetTask)
    {
      // Small files sit inside a shared container, so each must be copied into the target's
      // container.
      var entriesToMerge = dataIndex.GetAllEntriesWhere(entry => entry.IsSmallFile);

      using (var targetDataIndex = targetTask.GetValidDataIndex("MergeAccount"))
      {
        // Filter out already existing entries
        var foundEntries = entriesToMerge.RemoveAll(entry => targetDataIndex.GetEntry(entry.Thumbprint) != null);

        if (foundEntries > 0)
          LogInfo("Stage 2 of 3 - Found {0} already in the target account", foundEntries.QuantStr(Resources.small_file));

        // Try to optimise data merge.
        entriesToMerge.Sort((x, y) => x.VolumeId.CompareTo(y.VolumeId));
        var totalSize = entriesToMerge.Sum(entry => entry.LocalSize);

        SetMessageAndLog("Stage 2 of 3 - Copying {0} ({1})", entriesToMerge.Count.QuantStr(Resources.small_file), totalSize.ToSizeStringTrimmed());

        SmallFileContainer sourceContainer = dataIndex.SmallFileContainer;
        SmallFileContainer destContainer = targetDataIndex.SmallFileContainer;

        // Progress here is counted in bytes, using the LocalSize total, and not in files.
        StartProgress(totalSize, false);

        foreach (InstanceEntry entry in entriesToMerge)
        {
          // The new location in the target container is discarded; the queued integrity check
          // rebuilds the target index.
          sourceContainer.CopyFile(entry.VolumeId, destContainer, out _);
          AdvancePositionThreadSafe(entry.LocalSize);
        }

        StopProgress();
      }
    }

    private void MergeIndexes(Base targetTask)
    {
      List<BackupInfo> backups = BackupInfo.GetBackups(BackupDir);

      SetMessageAndLog("Stage 3 of 3 - Copying {0}", backups.Count.QuantStr(Resources.backup));
      StartProgress(backups.Count, true, Resources.backup, true);

      foreach (BackupInfo backupInfo in backups)
      {
        // The backup path is mapped by text replacement of the account directory, e.g. a folder
        // under the source GUID's Backups becomes the same folder under the target GUID.
        var targetBackupDir = backupInfo.FullPath.Replace(AccountDir, targetAccountDir);

        // A date and time clash stops the merge with an exception, and backups already linked in
        // this loop stay in the target.
        if (Directory.Exists(targetBackupDir))
          throw new InvalidDataException("Both the target and source account have backups with the same date and time: '" + targetBackupDir + "'.  Please remove the duplicate backup from either the source or the target.");

        Directory.CreateDirectory(targetBackupDir);
        foreach (FileInformation fileInfo in Storage.FileSystem.GetEntries(backupInfo.FullPath))
        {
          Storage.FileSystem.CreateHardLink(fileInfo.FullPath, targetBackupDir.CombinePath(fileInfo.Name));
        }

        // The layout file was hard-linked above; it is rewritten through a temp file and a rename,
        // so the target gets a new file while the source layout stays unchanged.
        var targetLayoutPath = backupInfo.LayoutPath.Replace(AccountDir, targetAccountDir);

        // The layout is read with the source data key, and both the target data key and a
        // transport key derived from the target GUID, backup date and target key are added.
        BackupLayout backupLayout = new BackupLayout(targetLayoutPath, dataKey);
        backupLayout.KeyTable.AddEncryptedKey(targetDataKey);

        var transportKey = CryptoUtils.CalcTransportKey(Guid.Parse(targetAccountGuid), backupInfo.Date, targetDataKey);
        backupLayout.KeyTable.AddEncryptedKey(transportKey);

        var tempFile = targetLayoutPath + ".temp";
        using (FileStream stream = Storage.CreateFile(tempFile))
        {
          backupLayout.SaveToStream(stream);
          Storage.FileSystem.RenameOpenFile(stream.GetHandleSafely(), tempFile, targetLayoutPath, overwrite: true);
        }

        AdvanceItemPositionThreadSafe(1);
      }

      StopProgress();

      // make sure none of the backups are set as rolled up
      var targetBackups = BackupInfo.GetBackups(targetTask.BackupDir);

      LogInfo("Removing rolled-up status from {0} in the target account", targetBackups.Count.QuantStr(Resources.backup));
      foreach (BackupInfo targetBackup in targetBackups)
      {
        try
        {
          targetBackup.IsRollup = false;
        }
        catch (Exception e)
        {
          // A failure on one backup is logged as a warning and the loop carries on.
          LogException(LogLevel.Warn, $"Could not clear rolled-up status from backup {targetBackup.Date}", e);
        }
      }
    }

    private void QueueIntegrityCheckOnTarget()
    {
      LogInfo("Queueing Integrity Check to rebuild merged data index");
      try
      {
        var taskManager = ssFactory.CreateTaskManager<ISSTaskManager>();
        var options = new Dictionary<string, string>
        {
          { "FixErrors", "true" },
          { "InitiatedBy", "MergeAccount" },
        };
        taskManager.QueueTask(StorageServerTasks.IntegrityCheck, targetAccountGuid, options);
      }
      catch (Exception e)
      {
        // Failing to queue the check is logged but does not mark the merge as failed.
        LogException(LogLevel.Error, "Could not Queue Integrity Check", e);
      }
    }

    /// <summary>
    /// Hidden helper task bound to the target account, so target-side paths and indexes come from a
    /// task initialised on the target GUID.
    /// </summary>
    private class MergeTargetTask : Base
    {
      private readonly MergeAccount mergeTask;

      public MergeTargetTask(MergeAccount mergeTask) : base(mergeTask.ssFactory)
      {
        this.mergeTask = mergeTask;
        LogContext["color"] = BaseSettings.AccountMigrationColor;
        activityType = ActivityType.Custom_MergeAccount;
        exclusiveTask = true;
        SkipDoneMessage = true;
      }

      public override bool Hidden => true;

      public override void Execute()
      {
        // Initialise must run with the target GUID before base.Execute so the target directories
        // are set.
        Initialise(mergeTask.targetAccountGuid);
        base.Execute();
      }

      /// <summary>
      /// Stopping this helper also stops the outer merge, whose Terminated checks then end the
      /// remaining stages.
      /// </summary>
      public override void Terminate(bool removeFromQueue)
      {
        base.Terminate(removeFromQueue);
        mergeTask.Terminate(removeFromQueue);
      }

      public override void Terminate(bool removeFromQueue, string reason)
      {
        base.Terminate(removeFromQueue, reason);
        mergeTask.Terminate(removeFromQueue, reason);
      }
    }
  }
}
