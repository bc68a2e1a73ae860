/*
 * Builds a root directory whose saved and printed name is a virtual path, while its folder name
 * stays the plain name it was given.
 */
using System.IO;
using Garmevan.StoragePlatform.Indexing.Gen3;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.Indexing.Gen2.Conversion
{
    public class IndexTreePlugins : IndexTreeRootDirectory
    {
        public IndexTreePlugins(string folderName, DirectoryEntry entry, int pathLength, IndexMap extraData, IndexMapEntryCache cachedEntries, DirectoryType type = DirectoryType.Normal)
            : base(folderName, entry, pathLength, extraData, cachedEntries, type)
        {
            FolderName = folderName;

            // Create a virtual path 
            var separator = Path.DirectorySeparatorChar;
            // For example, on Windows a folderName of "Legacy" gives "\\Legacy\Plugins".
            FileName = "{0}{0}{1}{0}{2}".FormatWith(separator, folderName, "Plugins");
        }

        public override string FolderName { get; }

        protected override void AddToLayout(BackupLayout layout)
        {
            // The layout receives the virtual path rather than the plain folder name.
            AddToLayout(layout, new[] { FileName });
        }
    }
}
