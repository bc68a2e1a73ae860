/*
 * Walks every account folder and runs the task files in its TaskQueue folder, picking the work
 * from each file's extension. Files are taken in ordinal name order, and only a file whose task
 * returns true is deleted. An exception from any file is logged for that account and ends the rest
 * of its queue for this run, leaving that file and the later ones in place. Termination is checked
 * between accounts and between files, and isTaskDone is set only after every account has been
 * scanned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.StorageServer.Enums;
using Garmevan.StoragePlatform.StorageServer.Properties;
using Renvinex.StoragePlatform.Indexing;
using Renvinex.Utilities;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.FileSystem;
using Renvinex.Utilities.Streams;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.StorageServer.Tasks
{
    /// <summary>
    /// Runs the tasks that jobs leave in each account's own TaskQueue folder, named
    /// "&lt;time&gt;[.&lt;id&gt;].&lt;AccountTask&gt;": LinkToSis (a count and length-prefixed thumbprints to
    /// link with global storage), LinkDataFilesToGlobal, CalcOnDiskFootprint,
    /// DeleteEmptyDirectories and CleanupBackupSessions (name=value arguments for the partial
    /// backup purge). A file is removed once its task has run; a file of another kind stays.
    /// </summary>
    public class AccountTaskController : BackgroundTask
    {
        public AccountTaskController(FileStream taskFile) : base(taskFile)
        {
            activityType = ActivityType.CleanupTask;
            LogContext["color"] = Globals.BaseSettings.IntegrityColor;
        }

        protected override bool ShouldVerifyDiskCapacity() => false;

        public override void Execute()
        {
            foreach (var accountDir in ssFactory.CreateAccountManager().GetAllAccountDirs())
            {
                // Returning here leaves isTaskDone unset, so an interrupted scan is not marked
                // done.
                if (Terminated) return;
                // The account guid is the last segment of the account folder path.
                string accountGuid = Path.GetFileName(accountDir);
                try
                {
                    string queue = Formatting.CombinePath(accountDir, "TaskQueue");
                    // An account without a TaskQueue folder has nothing queued and is skipped.
                    if (!Directory.Exists(queue)) continue;
                    // Ordinal order compares names character by character, so a name starting
                    // "100." sorts before one starting "99.".
                    foreach (var file in Directory.GetFiles(queue).OrderBy(f => f, StringComparer.Ordinal))
                    {
                        if (Terminated) return;
                        // A false result, from an unknown or unhandled extension, keeps the file;
                        // an exception skips the delete and jumps to the catch below.
                        if (RunAccountTask(accountGuid, accountDir, file))
                        {
                            Storage.DeleteFile(file, true);
                        }
                    }
                }
                catch (Exception e)
                {
                    // The error is logged and the loop moves on to the next account.
                    LogException(NLog.LogLevel.Error, string.Format(Resources.Error_while_scanning_account_x_for_tasks_e, accountGuid, e.Message), e);
                }
            }
            isTaskDone = true;
        }

        private bool RunAccountTask(string accountGuid, string accountDir, string file)
        {
            // Only the text after the last dot is parsed, so "123.7.LinkToSis" gives "LinkToSis";
            // anything that does not parse as an AccountTask is left alone.
            if (!Enum.TryParse(Path.GetExtension(file).TrimStart('.'), out AccountTask task))
            {
                return false;
            }

            switch (task)
            {
                case AccountTask.LinkToSis:
                    var thumbprints = new List<byte[]>();
                    using (var stream = File.OpenRead(file))
                    {
                        // The file holds an Int32 count, then for each thumbprint a one-byte
                        // length and that many bytes; a count of zero or less reads nothing and
                        // links an empty list.
                        for (int count = stream.ReadInt32(); count > 0; count--)
                        {
                            thumbprints.Add(stream.ReadBytes(stream.ReadUInt8()));
                        }
                    }
                    using (var sync = new GlobalSync(accountGuid))
                    {
                        sync.Link(thumbprints);
                    }
                    return true;

                case AccountTask.LinkDataFilesToGlobal:
                    using (var sync = new GlobalSync(accountGuid))
                    {
                        sync.Execute();
                    }
                    return true;

                case AccountTask.CalcOnDiskFootprint:
                    // When the setting is off the file is still consumed, because true is returned
                    // either way.
                    if (SSGlobals.Settings.CalculateOnDiskFootprint)
                    {
                        var settingsPath = Formatting.CombinePath(accountDir, "LocalSettings.txt");
                        var settings = LocalSettings.GetOrCreate(settingsPath, accountGuid);
                        // The footprint is the summed size of every file under the account folder,
                        // recursively, with directories not listed.
                        settings.OnDiskFootprint = Storage.FileSystem.GetEntries(accountDir, ReturnDirectories.None, SearchOption.AllDirectories).Sum(f => f.Size);
                        settings.OnDiskFootprintTimestamp = DateTime.UtcNow;
                        settings.SaveToFile(settingsPath);
                    }
                    return true;

                case AccountTask.DeleteEmptyDirectories:
                    Storage.FileSystem.DeleteEmptyDirectories(accountDir);
                    return true;

                case AccountTask.CleanupBackupSessions:
                    // The file text is parsed into name=value pairs whose names match without
                    // regard to case.
                    var args = File.ReadAllText(file).ToNameValueList(StringComparer.OrdinalIgnoreCase);
                    using (var purge = new Gen3.Backup.BackupPurgePartial(accountGuid, args))
                    {
                        purge.Execute();
                    }
                    return true;

                // An AccountTask value with no case here keeps its file in the queue.
                default:
                    return false;
            }
        }
    }
}
