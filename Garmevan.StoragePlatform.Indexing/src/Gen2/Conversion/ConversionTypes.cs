using System;
using System.Collections.Generic;
using System.IO;
using Garmevan.StoragePlatform.Indexing.Gen3;
using Renvinex.StoragePlatform.Indexing;

namespace Garmevan.StoragePlatform.Indexing.Gen2.Conversion
{
    /// <summary>
    /// The tag bytes of a gen3 (v8+) index stream, as the index reader reads them: 0 a directory
    /// entry, 1 a listing start, 2 a listing end, 3 a node end, 4 a file entry, 5 a link, 6 the
    /// footer. IndexEntryNoChecksum is the data format byte of a file entry written without a
    /// checksum (the first data format).
    /// </summary>
    public enum EncodingTag : byte
    {
        IndexDirectoryEntryStart = 0,
        DirectoryStart = 1,
        RootDirectoryStart = 1,
        DirectoryInnerStart = 2,
        RootDirectoryEnd = 2,
        DirectoryEnd = 3,
        IndexEntryStart = 4,
        IndexLink = 5,
        IndexEnd = 6,

        IndexEntryNoChecksum = 0
    }

    /// <summary>
    /// The plug-in number in legacy "Plugins/&lt;n&gt;/..." paths.
    /// </summary>
    public enum PluginId
    {
        Unknown = 0,
        VSS = 1,
        Workspace = 2
    }

    /// <summary>
    /// Replaces legacy thumbprints by the compound-hash thumbprints gen3 indexes need.
    /// </summary>
    public interface IThumbprintMapper
    {
        Thumbprint GetMappedThumbprint(Thumbprint thumbprint);
    }

    /// <summary>
    /// A folder of the conversion tree as the export hands it on. Only mount point roots can be
    /// saved as an index file.
    /// </summary>
    public interface IIndexTreeDirectory
    {
        List<IndexTreeDirectory> FolderNodes { get; }

        void Print(TextWriter writer, string rootPath, string separatorAsString, bool printRoot = false);

        void SaveToFile(string outputFolderPath, BackupLayout layout, IndexHeader header, IThumbprintMapper thumbprintMapper, byte[] scratchBuffer)
            => throw new NotSupportedException("Only a mount point root can be saved as an index");
    }

    /// <summary>
    /// A network server: its shares are the mount points.
    /// </summary>
    public class IndexTreeUnc : IndexTreeDirectory
    {
        public IndexTreeUnc(string foldername, DirectoryEntry entry, int pathLength, IndexMap extraData, DirectoryType type = DirectoryType.Unc)
            : base(foldername, entry, pathLength, extraData, type)
        {
        }

        public override IndexTreeDirectory AddDirectory(string foldername, DirectoryEntry entry, int pathLength, DirectoryType type, IndexMap extraData, IndexMapEntryCache cachedEntries)
        {
            return AddFolderNode(new IndexTreeUncShare(FileName, foldername, entry, pathLength, extraData, cachedEntries, type));
        }
    }

    /// <summary>
    /// A share of a network server, mounted as \\server\share.
    /// </summary>
    public class IndexTreeUncShare : IndexTreeRootDirectory
    {
        private readonly string serverName;

        public IndexTreeUncShare(string serverName, string foldername, DirectoryEntry entry, int pathLength, IndexMap extraData, IndexMapEntryCache cachedEntries, DirectoryType type = DirectoryType.Normal)
            : base(foldername, entry, pathLength, extraData, cachedEntries, type)
        {
            this.serverName = serverName;
        }

        protected override void AddToLayout(BackupLayout layout)
        {
            AddToLayout(layout, new[] { $"\\\\{serverName}\\{FolderName}" });
        }
    }

    /// <summary>
    /// A file without content (no thumbprint); it is written as a hashless file.
    /// </summary>
    public class NoContentIndexTreeItem : IndexTreeItem
    {
        public NoContentIndexTreeItem(string fileName, DateTime lastModified, IndexEntryState state, IndexMap extraData)
            : base(fileName, IndexEntryType.HashlessFile, lastModified, state, Thumbprint.Empty, 0, extraData)
        {
        }
    }
}
