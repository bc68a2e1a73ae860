/*
 * Runs the queued mirror restore. It reads the restore type and a comma-separated list of account
 * GUIDs from the task parameters. It then restores each account in turn through its own
 * MirrorRestore, which is disposed before the next account starts.
 */
using System;
using System.IO;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.StorageServer.Enums;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Strings;
using static Garmevan.StoragePlatform.Common.Globals;

namespace Garmevan.StoragePlatform.StorageServer.Tasks.Mirror
{
    /// <summary>
    /// The queued "MirrorRestoreController" task: restores the accounts named by "AccountGuid"
    /// (comma separated) from the mirror server, one <see cref="MirrorRestore"/> each; "Type" is
    /// Full (all files) or Sync (only the files this server lacks).
    /// </summary>
    public class MirrorRestoreController : BackgroundTask
    {
        public MirrorRestoreController(FileStream taskFile) : base(taskFile)
        {
            activityType = ActivityType.Mirror;
            LogContext["color"] = BaseSettings.MirrorColor;
        }

        public override void Execute()
        {
            // A missing or unknown Type falls back to Full instead of failing the task; the name
            // is matched case-insensitively.
            var restoreType = Enum.TryParse(taskParams.GetValueOrDefault("Type"), true, out MirrorRestoreType type) ? type : MirrorRestoreType.Full;
            var accountGuids = taskParams.GetValueOrDefault("AccountGuid");
            if (accountGuids.IsNullOrEmpty())
            {
                logger.Warn("The 'AccountGuid' parameter was not specified in the task file");
                isTaskDone = true;
                return;
            }

            // Empty entries are dropped, so "a,,b," gives two accounts, and each entry is trimmed,
            // so spaces after the commas do no harm.
            var guids = accountGuids.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < guids.Length; i++)
            {
                // A termination between accounts returns without marking the task done; an account
                // already started runs to its end.
                if (Terminated) return;
                var accountGuid = guids[i];
                message = Properties.Resources.Restoring_account_x_of_y.FormatWith(i + 1, guids.Length);
                using (var restore = new MirrorRestore(accountGuid.Trim(), restoreType))
                {
                    restore.Execute();
                }
            }
            isTaskDone = true;
        }
    }
}
