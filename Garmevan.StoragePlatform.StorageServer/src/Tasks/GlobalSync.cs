using System.Collections.Generic;
using System.IO;
using System.Linq;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.StorageServer.Properties;
using Renvinex.StoragePlatform.Indexing;
using Renvinex.Utilities;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.StorageServer.Tasks
{
    /// <summary>
    /// Brings an account's data files in line with the shared .Global storage beside it: a data
    /// file that the global folder lacks is hard-linked into it, and one that the account lacks
    /// but the global folder holds is recovered from there. The queued task goes through every
    /// referenced entry of the data index; the account task controller runs the same linking for
    /// the thumbprints in a LinkToSis file.
    /// </summary>
    public class GlobalSync : BackgroundTask
    {
        public GlobalSync(FileStream taskFile) : base(taskFile)
        {
            Initialise();
        }

        internal GlobalSync(string accountGuid) : base(new Dictionary<string, string> { { "AccountGuid", accountGuid } })
        {
            Initialise();
        }

        private void Initialise()
        {
            activityType = ActivityType.GlobalSync;
            LogContext["color"] = Globals.BaseSettings.IntegrityColor;
        }

        public override void Execute()
        {
            if (GlobalDataDir == null)
            {
                LogDebug("Account does not share data with global storage");
                SkipDoneMessage = true;
                isTaskDone = true;
                return;
            }

            base.Execute();
            List<byte[]> thumbprints;
            using (var dataIndex = GetValidDataIndex(nameof(GlobalSync)))
            {
                thumbprints = dataIndex.GetAllEntriesWhere(entry => entry != null && entry.TotalReferenceCount > 0 && !entry.IsSmallFile)
                    .Select(entry => entry.Thumbprint.GetHashForFileName()).ToList();
            }
            Link(thumbprints);
            isTaskDone = true;
        }

        /// <summary>
        /// Links the data files named by the given file-name hashes (as LinkToSis files hold them)
        /// between the account and global storage; returns how many were recovered from it.
        /// </summary>
        internal int Link(ICollection<byte[]> thumbprints)
        {
            if (GlobalDataDir == null)
            {
                return 0;
            }

            SetMessageAndLog(Resources.Linking_x_entries_in_data_index_to_global_storage, thumbprints.Count.ToString("N0"));
            StartProgress(thumbprints.Count, true, Resources.file);
            int recovered = 0;
            foreach (var thumbprint in thumbprints)
            {
                if (Terminated) break;
                dataPosition++;
                string name = thumbprint.GetBucketFileName();
                string local = Formatting.CombinePath(DataDir, name);
                string global = Formatting.CombinePath(GlobalDataDir, name);
                bool hasLocal = File.Exists(local), hasGlobal = File.Exists(global);
                if (hasLocal == hasGlobal)
                {
                    continue;
                }

                string target = hasLocal ? global : local;
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                if (!Storage.FileSystem.CreateHardLink(hasLocal ? local : global, target))
                {
                    LogWarn("Could not link {0} to {1}", hasLocal ? local : global, target);
                }
                else if (!hasLocal)
                {
                    recovered++;
                }
            }
            StopProgress();
            isTaskDone = !Terminated;
            if (recovered > 0)
            {
                LogInfo(Resources.Successfully_recovered_x_from_Global_Storage, recovered.QuantStr(Resources.file));
            }
            return recovered;
        }
    }
}
