/*
 * Provides the generation-3 account check shared by tasks, and a static check that a received
 * backup or archive folder has a readable layout and at least one index file for every mount point
 * the layout lists. Failures are reported as exceptions, not return values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Events;
using Garmevan.StoragePlatform.Indexing;
using Garmevan.StoragePlatform.Indexing.Gen3;
using Garmevan.StoragePlatform.StorageServer.Structs;
using Renvinex.Utilities;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.FileSystem;
using static Renvinex.Utilities.Storage;
using Renvinex.Utilities.Strings;
using Garmevan.StoragePlatform.StorageServer.Interface;

namespace Garmevan.StoragePlatform.StorageServer.Tasks.Gen3
{
    /// <summary>
    /// Base Generation 3 class for all tasks and subclasses.
    /// </summary>
    public class BaseGen3 : Base
    {
        /// <summary>
        /// Passes when accountSettings is null, so only a known generation below 3, such as 2, is
        /// rejected with ArgumentException.
        /// </summary>
        internal override void CheckGeneration()
        {
            if (this.accountSettings != null && this.accountSettings.Generation < 3)
            {
                throw new ArgumentException("Account generation mismatch, this task can only run on a generation 3 and later account");
            }
        }

        /// <summary>
        /// Check if the backup or archive folder is sound for all MountIDs in the mount table.
        /// </summary>
        /// <param name="recvDir">The receive directory</param>
        /// <param name="keys">Key if the backup is encrypted.</param>
        public static void CheckIfEntityFolderIsSound(string recvDir, params byte[][] keys)
        {
            BackupInfo entityInfo = new BackupInfo(FileSystem.GetEntry(recvDir), true);
            // The layout file is looked up inside recvDir under the entry's own FileName plus
            // .layout; a missing file is reported as Archive or Backup according to IsArchive.
            string backupLayout = Formatting.CombinePath(recvDir, entityInfo.FileName + ".layout");

            if (!File.Exists(backupLayout))
            {
                string type = entityInfo.IsArchive ? "Archive" : "Backup";
                throw new FileNotFoundException($"{type} layout file {backupLayout} does not exist");
            }

            // The keys are handed to BackupLayout for reading the layout, and the IndexId of each
            // mount table entry names the per-mount index files checked below.
            BackupLayout layout = new BackupLayout(backupLayout, keys);

            List<Guid> mountPointIds = layout.MountTable.Select(mountEntry => mountEntry.IndexId).ToList();

            // An empty mount table is accepted for an archive but treated as an unfinished backup.
            if (mountPointIds.Count == 0)
            {
                if (entityInfo.IsArchive)
                {
                    return;
                }

                throw new ApplicationException($"Backup not completed in {recvDir}; no mount points found");
            }

            foreach (Guid mountPointId in mountPointIds)
            {
                // For each mount point, at least one entry must have a name containing the Guid's
                // string form and end in .index, .ToAdd or .Added.
                IEnumerable<FileInformation> files =
                    FileSystem.GetEntries(recvDir).Where(
                        file => file.Name.Contains(mountPointId.ToString()) && (file.ExtensionIs(".index") || file.ExtensionIs(".ToAdd") || file.ExtensionIs(".Added")));

                // First throws on an empty sequence; the catch turns that, and any error raised
                // while listing recvDir, into a FileNotFoundException naming the mount point.
                try
                {
                    files.First();
                }
                catch (Exception)
                {
                    throw new FileNotFoundException($"No index file found for mount point {mountPointId} in {recvDir}");
                }
            }
        }
    }
}
