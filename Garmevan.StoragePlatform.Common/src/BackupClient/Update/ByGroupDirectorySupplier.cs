/*
 * Chooses the directories to scan for updates from a group name, always rooted at the configured
 * update search path.
 */
using Renvinex.Utilities.FileSystem;
using Renvinex.Utilities.Strings;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using static Renvinex.Utilities.Strings.Formatting;

namespace Garmevan.StoragePlatform.Common.BackupClient.Update
{
    public class ByGroupDirectorySupplier : IDirectorySupplier
    {
        private readonly string groupName;

        public ByGroupDirectorySupplier(string groupName)
        {
            this.groupName = groupName;
        }

        public IEnumerable<string> GetDirectories()
        {
            // A null or empty group searches only the root.
            if (Formatting.IsNullOrEmpty(groupName))
                return new List<string> { Globals.BaseSettings.UpdateSearchPath };

            // The wildcard returns the root followed by every entry found recursively beneath it,
            // except those named brand, java or client.
            if (groupName.Equals("*"))
            {
                var allPath = new List<string> { Globals.BaseSettings.UpdateSearchPath };

                var directoryPaths = Renvinex.Utilities.Storage.FileSystem.GetEntries(
                    Globals.BaseSettings.UpdateSearchPath,
                    ReturnDirectories.Files | ReturnDirectories.Folders,
                    SearchOption.AllDirectories,
                    IsCandidateDirectory
                    )
                .Select(i => i.FullPath);

                allPath.AddRange(directoryPaths);
                return allPath;
            }

            // A named group uses its subfolder if it exists and otherwise falls back to the root
            // alone.
            var path = Formatting.CombinePath(Globals.BaseSettings.UpdateSearchPath, groupName);

            return new List<string> { Renvinex.Utilities.Storage.FileSystem.DirectoryExists(path) ? path : Globals.BaseSettings.UpdateSearchPath };
        }

        private static bool IsCandidateDirectory(FileInformation fileInformation)
        {
            // Lower-casing makes the exclusion also match names such as Brand or JAVA.
            var name = fileInformation.Name.ToLower();
            return !name.Equals("brand") && !name.Equals("java") && !name.Equals("client");
        }
    }
}
