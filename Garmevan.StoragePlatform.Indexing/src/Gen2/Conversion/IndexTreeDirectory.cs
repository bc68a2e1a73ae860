/*
 * Models one directory in an index tree and writes it and its descendants to a stream as tagged
 * records. Child file and folder lists start as null and are created on the first add. Merge folds
 * another tree into this one by name. On save, each directory writes its file entries, then one
 * entry per child folder, each taking the next node id. It then writes an inner-start tag and
 * recurses into each child's branch, so every sibling has an id before any grandchild gets one.
 */
using NLog;
using Renvinex.Utilities.Strings;
using Renvinex.Utilities.Streams.Advanced;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Garmevan.StoragePlatform.Indexing.Gen3;

namespace Garmevan.StoragePlatform.Indexing.Gen2.Conversion
{
    public class IndexTreeDirectory : IndexTreeNode, IIndexTreeDirectory
    {
        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// A null entry gives a LastModified of DateTime.MinValue and an Unchanged state.
        /// </summary>
        protected IndexTreeDirectory(string foldername, DirectoryEntry entry, int pathLength, IndexMap extraData, DirectoryType type = DirectoryType.Normal)
            : base(IndexEntryType.Directory, foldername, entry?.LastModifiedSafe ?? DateTime.MinValue, entry?.State ?? IndexEntryState.Unchanged, extraData)
        {
            PathLength = pathLength;
            Type = type;
        }

        public DirectoryType Type { get; internal set; }

        /// <summary>
        /// Set only while saving, from the shared counter passed into SaveNode.
        /// </summary>
        private int NodeId { get; set; }

        /// <summary>
        /// Null until the first file is added; use HasFileNodes rather than checking Count
        /// directly.
        /// </summary>
        public List<IndexTreeItem> FileNodes { get; private set; }

        public List<IndexTreeDirectory> FolderNodes { get; private set; }

        public int PathLength { get; }

        /// <summary>
        /// Merge matches folders on this name, so a subclass can merge on a different name than the
        /// one it prints and saves.
        /// </summary>
        public virtual string FolderName => FileName;

        public virtual IndexTreeDirectory AddDirectory(string foldername, DirectoryEntry entry, int pathLength, DirectoryType type, IndexMap extraData, IndexMapEntryCache cachedEntries)
        {
            return AddFolderNode(new IndexTreeDirectory(foldername, entry, pathLength, extraData, type));
        }

        public virtual IndexTreeNode AddFile(string filename, LogicalFileEntry fileEntry, IndexMap extraData)
        {
            return AddFileNode(new IndexTreeItem(filename, fileEntry, extraData));
        }

        public virtual IndexTreeNode AddNoContentFile(string filename, DateTime lastModified, IndexEntryState state, IndexMap extraData)
        {
            return AddFileNode(new NoContentIndexTreeItem(filename, lastModified, state, extraData));
        }

        public virtual void Print(TextWriter writer, string rootPath, string separatorAsString, bool printRoot = false)
        {
            // With no parent path, a Unc directory gets two Path.DirectorySeparatorChar characters
            // before its name, and any other directory uses its bare name. A nested directory
            // appends to the parent path, for example "root" plus "/" plus "sub" gives "root/sub".
            rootPath = rootPath.IsNullOrEmpty() ? Type == DirectoryType.Unc ? $"{Path.DirectorySeparatorChar}{Path.DirectorySeparatorChar}{FileName}" : FileName :
                                                  $"{rootPath}{separatorAsString}{FileName}";

            // The recursive calls below leave printRoot at false, so only the outermost call can
            // print its own line.
            if (printRoot)
            {
                writer.WriteLine("{0} - {1}{2}", EntryType, FileName, separatorAsString);
            }

            if (HasFileNodes)
            {
                // Print the files
                foreach (var file in FileNodes)
                {
                    writer.WriteLine("{0} - {1}{3}{2}", file.EntryType, rootPath, file.FileName, separatorAsString);
                }
            }

            if (HasFolderNodes)
            {
                // Print the folders
                foreach (var folder in FolderNodes)
                {
                    writer.WriteLine("{0} - {1}{3}{2}", folder.EntryType, rootPath, folder.FileName, separatorAsString);
                }

                // All of this directory's folder lines are printed before any child's contents.
                foreach (var folder in FolderNodes)
                {
                    folder.Print(writer, rootPath, separatorAsString);
                }
            }
        }

        protected bool HasFolderNodes => FolderNodes != null && FolderNodes.Count > 0;

        protected bool HasFileNodes => FileNodes != null && FileNodes.Count > 0;

        public bool HasNodes => HasFolderNodes || HasFileNodes;

        private IndexTreeNode AddFileNode(IndexTreeItem node)
        {
            if (FileNodes == null)
            {
                FileNodes = new List<IndexTreeItem>();
            }
            FileNodes.Add(node);
            return node;
        }

        protected IndexTreeDirectory AddFolderNode(IndexTreeDirectory node)
        {
            if (FolderNodes == null)
            {
                FolderNodes = new List<IndexTreeDirectory>();
            }
            FolderNodes.Add(node);
            return node;
        }

        public void Merge(IndexTreeDirectory mergeDirectory) => MergeContents(mergeDirectory);

        /// <summary>
        /// Incoming node objects are added by reference rather than copied.
        /// </summary>
        protected void MergeContents(IndexTreeDirectory mergeDirectory)
        {
            if (mergeDirectory.HasFileNodes)
            {
                // Captured once, so if this directory had no files at the start, every incoming
                // file is appended without a name check.
                var thisHasFileNodes = HasFileNodes;
                foreach (IndexTreeItem file in mergeDirectory.FileNodes)
                {
                    if (thisHasFileNodes)
                    {
                        // Check if this file already exists with the same thumbprint
                        var matchingFileInThisHas = FileNodes.FirstOrDefault(f => f.FileName.Equals(file.FileName));
                        if (matchingFileInThisHas != null)
                        {
                            // A same-name file with an equal thumbprint is kept and the incoming
                            // one dropped. A different thumbprint replaces the existing node.
                            if (matchingFileInThisHas.Thumbprint.Equals(file.Thumbprint))
                            {
                                continue;
                            }
                            // Delete this item if it's thumbprint is different
                            FileNodes.Remove(matchingFileInThisHas);
                        }
                    }

                    AddFileNode(file);
                }
            }

            if (mergeDirectory.HasFolderNodes)
            {
                var thisHasFolderNodes = HasFolderNodes;
                foreach (IndexTreeDirectory folder in mergeDirectory.FolderNodes)
                {
                    if (thisHasFolderNodes)
                    {
                        // Find a folder with the same foldername
                        var matchingFolderInThisHas = FolderNodes.FirstOrDefault(f => f.FolderName.Equals(folder.FolderName));
                        if (matchingFolderInThisHas != null)
                        {
                            // Descend and merge with this
                            matchingFolderInThisHas.MergeContents(folder);
                            continue;
                        }
                    }

                    AddFolderNode(folder);
                }
            }
        }

        protected void SaveRoot(Stream stream, byte[] scratchBuffer, ref int nodeId, IndexMapEntryCache cachedEntries, ref int refId)
        {
            stream.WriteUInt8((byte)EncodingTag.RootDirectoryStart, scratchBuffer);
            // The root record carries a new, empty map instead of this node's ExtraData.
            IndexMap.SaveToStream(new IndexMap(), stream, scratchBuffer, cachedEntries, ref refId, false);

            SaveNode(stream, scratchBuffer, ref nodeId, cachedEntries, ref refId);

            stream.WriteUInt8((byte)EncodingTag.RootDirectoryEnd, scratchBuffer);
        }

        protected virtual void SaveBranch(IndexHeader header, Stream stream, IThumbprintMapper thumbprintMapper, byte[] scratchBuffer, ref int nodeId, ref int itemId, IndexMapEntryCache cachedEntries, ref int refId)
        {
            stream.WriteUInt8((byte)EncodingTag.DirectoryStart, scratchBuffer);
            IndexMap.SaveToStream(ExtraData, stream, scratchBuffer, cachedEntries, ref refId, false);

            if (HasFileNodes)
            {
                if (header.CaseSensitive)
                {
                    // Sorting reorders FileNodes in place, so later Print calls and saves see this
                    // order.
                    FileNodes.Sort((x, y) => StringComparer.Ordinal.Compare(x.FileName, y.FileName));
                }
                else
                {
                    // Sort the file nodes
                    FileNodes.Sort((x, y) => ClientCharsetComparer.Instance.Compare(x.FileName, y.FileName));
                }
                foreach (IndexTreeItem file in FileNodes)
                {
                    file.SaveItem(stream, thumbprintMapper, scratchBuffer, ref itemId, cachedEntries, ref refId);
                }
            }

            if (HasFolderNodes)
            {
                if (header.CaseSensitive)
                {
                    FolderNodes.Sort((x, y) => StringComparer.Ordinal.Compare(x.FileName, y.FileName));
                }
                else
                {
                    // Sort the folder nodes
                    FolderNodes.Sort((x, y) => ClientCharsetComparer.Instance.Compare(x.FileName, y.FileName));
                }

                // Look for duplicate directories and merge their children into the first of them
                IndexTreeDirectory lastUniqueItem = null;
                // RemoveAll checks the folders in list order. Each folder is compared only with
                // the last kept one, so only duplicates that the sort places next to each other
                // are caught. For example, with a case-sensitive header, the sorted list "A", "B",
                // "B" merges the second "B" into the first, removes it, and returns 1.
                var removeCount = FolderNodes.RemoveAll(directory =>
                {
                    // Ignores case only when the header is case insensitive, and merges only
                    // directories that the sort puts next to each other.
                    if (lastUniqueItem != null && directory.FileName.Equals(lastUniqueItem.FileName, header.CaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase))
                    {
                        Logger.Trace("Duplicate directories; merging children into first directory: {0}", lastUniqueItem.FileName);
                        // Merging happens before any child is saved, so the surviving folder
                        // writes the combined contents.
                        lastUniqueItem.MergeContents(directory);
                        return true;  // Delete this one
                    }
                    // Keep track of the last directory we encountered that wasn't removed
                    lastUniqueItem = directory;
                    return false;
                });
                if (removeCount > 0 && Logger.IsDebugEnabled)
                {
                    if (removeCount == 1)
                    {
                        Logger.Debug("Removed 1 duplicate directory");
                    }
                    else
                    {
                        Logger.Debug("Removed {0} duplicate directories", removeCount);
                    }
                }

                // Save the child folders
                foreach (IndexTreeDirectory folder in FolderNodes)
                {
                    // Every child gets its node entry and id here, before the inner-start tag and
                    // before any branch below it is written.
                    folder.SaveNode(stream, scratchBuffer, ref nodeId, cachedEntries, ref refId);
                }

                // Indicate that the files have been written
                stream.WriteUInt8((byte)EncodingTag.DirectoryInnerStart, scratchBuffer);

                foreach (IndexTreeDirectory folder in FolderNodes)
                {
                    // Each child's branch follows in the same sorted order as the node entries
                    // written above.
                    folder.SaveBranch(header, stream, thumbprintMapper, scratchBuffer, ref nodeId, ref itemId, cachedEntries, ref refId);
                }
            }
            else
            {
                // Indicate that the files have been written
                stream.WriteUInt8((byte)EncodingTag.DirectoryInnerStart, scratchBuffer);
            }

            stream.WriteUInt8((byte)EncodingTag.DirectoryEnd, scratchBuffer);
        }

        private void SaveNode(Stream stream, byte[] scratchBuffer, ref int nodeId, IndexMapEntryCache cachedEntries, ref int refId)
        {
            stream.WriteUInt8((byte)EncodingTag.IndexDirectoryEntryStart, scratchBuffer);
            SaveBasicInfo(stream, scratchBuffer, cachedEntries, ref refId);

            // For example, with a counter of 5, this directory takes id 5 and the counter becomes
            // 6 for the next directory.
            NodeId = nodeId;
            nodeId += 1;

            stream.WriteInt32(NodeId, scratchBuffer);
        }

        protected virtual void Clear()
        {
            // Buffers are released before the lists are cleared; clearing first would leave the
            // child nodes unreachable from this tree.
            ReturnPooledBuffers();
            FileNodes?.Clear();
            FolderNodes?.Clear();
        }

        /// <summary>
        /// Walks every descendant. The base call releases this node's ExtraData and sets it to
        /// null.
        /// </summary>
        public override void ReturnPooledBuffers()
        {
            base.ReturnPooledBuffers();
            if (HasFileNodes)
            {
                foreach (var file in FileNodes)
                {
                    file.ReturnPooledBuffers();
                }
            }
            if (HasFolderNodes)
            {
                foreach (var folder in FolderNodes)
                {
                    folder.ReturnPooledBuffers();
                }
            }
        }
    }
}
