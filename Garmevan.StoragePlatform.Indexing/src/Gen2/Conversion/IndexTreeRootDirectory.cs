using System;
using System.IO;
using Garmevan.StoragePlatform.Indexing.Gen3;
using Renvinex.Utilities;
using Renvinex.Utilities.Compression;
using Renvinex.Utilities.Streams.Advanced;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.Indexing.Gen2.Conversion
{
    /// <summary>
    /// A mount point of the conversion tree (a drive, share or plug-in root). It is saved as one
    /// gen3 index file, &lt;index id&gt;.index, and entered in the mount table of the layout.
    /// </summary>
    public class IndexTreeRootDirectory : IndexTreeDirectory, IIndexTreeDirectory
    {
        /// <summary>
        /// The id of the index file written by SaveToFile, entered in the mount table.
        /// </summary>
        private Guid mountIndexId;

        public IndexTreeRootDirectory(string foldername, DirectoryEntry entry, int pathLength, IndexMap extraData, IndexMapEntryCache cachedEntries, DirectoryType type = DirectoryType.Normal)
            : base(foldername, entry, pathLength, extraData, type)
        {
            CachedEntries = cachedEntries;
        }

        /// <summary>
        /// Map values shared by the entries of this mount point.
        /// </summary>
        public IndexMapEntryCache CachedEntries { get; }

        /// <summary>
        /// The id of an index this mount point has to be merged with before it is exported.
        /// </summary>
        public Guid? IndexGuid { get; set; }

        /// <summary>
        /// Writes the file signature, then the chunk-compressed stream encrypted with the layout
        /// key: version 8, the header, the root entry and its branch, and the footer.
        /// </summary>
        public void SaveToFile(string outputFolderPath, BackupLayout layout, IndexHeader header, IThumbprintMapper thumbprintMapper, byte[] scratchBuffer)
        {
            var indexId = Guid.NewGuid();
            int nodeId = 0, itemId = 0, refId = 0;

            // Reference ids are numbered per file.
            foreach (var cached in CachedEntries.Values)
                cached.RefId = 0;

            using (var file = Storage.CreateFile(Formatting.CombinePath(outputFolderPath, indexId + ".index")))
            {
                file.WriteInt64(Index.CLIENT_FILE_SIGNATURE, scratchBuffer);
                using (var stream = new ChunkedCompressionStreamGen3(file, layout.KeyTable.Key, null, true))
                {
                    stream.WriteInt32(Index.INDEX_VERSION_ESE, scratchBuffer);
                    header.SaveToStream(stream, scratchBuffer);
                    SaveRoot(stream, scratchBuffer, ref nodeId, CachedEntries, ref refId);
                    SaveBranch(header, stream, thumbprintMapper, scratchBuffer, ref nodeId, ref itemId, CachedEntries, ref refId);
                    stream.WriteUInt8((byte)EncodingTag.IndexEnd, scratchBuffer);
                    IndexMap.SaveToStream(null, stream, scratchBuffer, CachedEntries, ref refId, false);
                }
            }

            mountIndexId = indexId;
            AddToLayout(layout);
        }

        protected virtual void AddToLayout(BackupLayout layout)
        {
            AddToLayout(layout, new[] { FolderName });
        }

        protected void AddToLayout(BackupLayout layout, string[] pathElements)
        {
            if (layout.MountTable == null)
                layout.MountTable = new MountTable(layout.Version);
            layout.MountTable.Add(new MountTableEntry(mountIndexId, MountType.Root, pathElements, layout.Version));
        }
    }
}
