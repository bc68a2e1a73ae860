/*
 * Builds a directory tree from the ordered entries of a client index and hands each finished
 * top-level mount point to a callback supplied by the caller. The private Export keeps a stack of
 * open directories, dirLevels, and uses it to find each entry's parent. Level 0 is the mount
 * point; for a UNC host, its share sits at level 1. A mount point counts as finished once the
 * entries move past it, so entries are expected to arrive grouped by path. Roots that carry an
 * IndexGuid, and roots held open by plugin entries, are kept back from export. When any remain,
 * the public Export reads the index again into a fresh tree and merges the kept-back roots before
 * exporting them. ExportMountPoint then writes one exported mount point to disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Garmevan.StoragePlatform.Indexing.Gen3;
using NLog;
using Renvinex.StoragePlatform.Indexing;
using Renvinex.Utilities;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.Indexing.Gen2.Conversion
{
	public class IndexTree : IndexTreeDirectory
	{
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Set after the first entry, so the separator is detected once per tree. The second tree
		/// built for merging detects it again from its own first entry.
		/// </summary>
		private bool knowSeparator;
		private IndexTreeHelper indexTreeHelper;

		/// <summary>
		/// Created on first use. It holds the separator detected by GetSeparatorFromPath, which
		/// later path parsing reads.
		/// </summary>
		private IndexTreeHelper Helper => this.indexTreeHelper ?? (this.indexTreeHelper = new IndexTreeHelper(logger));


		private IndexTree(string foldername, DirectoryEntry entry, int pathLength)
			: base(foldername, entry, pathLength, null, DirectoryType.Drive)
		{
		}

		/// <summary>
		/// The root is a nameless Drive node with path length 0, so a first-level folder's
		/// PathLength equals its name length.
		/// </summary>
		public static IndexTree CreateRoot()
		{
			return new IndexTree("", null, 0);
		}


		/// <summary>
		/// Only the root creates mount points. Normal becomes a root directory with an entry cache,
		/// Plugins becomes a plugin directory, and Unc becomes a UNC node without a cache. Any
		/// other type, Drive included, throws.
		/// </summary>
		public override IndexTreeDirectory AddDirectory(string foldername, DirectoryEntry entry, int pathLength,
			DirectoryType type, IndexMap extraData, IndexMapEntryCache cachedEntries)
		{
			switch (type)
			{
				case DirectoryType.Normal:
					return AddFolderNode(new IndexTreeRootDirectory(foldername, entry, pathLength,
						extraData, cachedEntries, type));

				case DirectoryType.Plugins:
					return AddFolderNode(new IndexTreePlugins(foldername, entry, pathLength, extraData,
						cachedEntries, type));

				case DirectoryType.Unc:
					return AddFolderNode(new IndexTreeUnc(foldername, entry, pathLength, extraData, type));
			}

			throw new ApplicationException("Conversion does not handle drive type: {0}".FormatWith(type));
		}

		/// <summary>
		/// Compares, ordinally, only the FolderName.Length characters of path that start at
		/// dirStartPos.
		/// </summary>
		private bool ComparePathPart(string path, IndexTreeDirectory dir, int dirStartPos)
		{
			if (string.CompareOrdinal(path, dirStartPos, dir.FolderName, 0, dir.FolderName.Length) != 0)
				return false;
			return true;
		}

		/// <summary>
		/// Walks dirLevels from the top, matching each level's FileName against path at pos and
		/// advancing past the name and its separator. It returns null on a mismatch or on a level
		/// deeper than parentDirLength. A level that ends exactly at parentDirLength is the parent:
		/// deeper levels are dropped and that level is returned. Otherwise the parent is looked up
		/// by name among the child folders of the deepest matched level. Example: levels ending at
		/// 2 ("C:") and 4 ("a") in "C:\a\b\x", with parentDirLength 6, return the child "b" of "a".
		/// </summary>
		private IndexTreeDirectory FindParentDir(string path, List<IndexTreeDirectory> dirLevels, int parentDirLength)
		{
			var pos = 0;
			var levels = dirLevels.Count;

			IndexTreeDirectory currentDir = null;
			IndexTreeDirectory parentDir = null;
			var parentDirIdx = -1;
			for (var i = 0; i < levels; i++)
			{
				currentDir = dirLevels[i];
				if (currentDir.PathLength > parentDirLength)
					return null;
				var dirLength = currentDir.FileName.Length;
				if (string.CompareOrdinal(path, pos, currentDir.FileName, 0, dirLength) != 0)
					return null;
				if (currentDir.PathLength == parentDirLength)
				{
					parentDir = currentDir;
					parentDirIdx = i;
					break;
				}

				pos += dirLength + 1;
			}

			if (currentDir == null)
				return null;

			if (parentDir != null)
			{
				if (parentDirIdx < levels)
					dirLevels.RemoveRange(parentDirIdx + 1, levels - parentDirIdx - 1);
				return parentDir;
			}

			// parentDirLength is the index of the last separator, so the character there must be a
			// separator.
			if (path[parentDirLength] != Helper.Separator)
				throw new ArgumentException("The path and parent dir length specified was not valid");

			var remainingPath = path.Substring(currentDir.PathLength + 1,
				parentDirLength - currentDir.PathLength - 1);
			return currentDir.FolderNodes.FirstOrDefault(f => f.FolderName == remainingPath);
		}

		/// <summary>
		/// Checks, from the end backwards, that the names in dirLevels spell out path up to
		/// parentDirLength. Levels deeper than parentDirLength are removed as they are met, even
		/// when the result is false. Example: "C:"(2), "a"(4), "b"(6) against "C:\a\b\f" with
		/// parentDirLength 6 compares "b" at 5, "a" at 3 and "C:" at 0.
		/// </summary>
		private bool ComparePaths(string path, List<IndexTreeDirectory> dirLevels, int parentDirLength)
		{
			var pos = parentDirLength;
			for (var i = dirLevels.Count - 1; i >= 0; i--)
			{
				var currentDir = dirLevels[i];
				if (currentDir.PathLength > parentDirLength)
				{
					dirLevels.RemoveAt(i);
					continue;
				}

				var dirLength = currentDir.FolderName.Length;
				pos -= dirLength;
				if (string.CompareOrdinal(path, pos, currentDir.FolderName, 0, dirLength) != 0)
					return false;
				pos--;
			}

			// pos ends at -1 only when the levels cover the path from its first character. A chain
			// that lacks its top level, or has extra levels, fails.
			if (pos != -1)
				return false;
			return true;
		}

		/// <summary>
		/// Runs one pass over the index. If that pass leaves roots waiting for a merge, the index
		/// is read again into a fresh tree, which gets this tree as its merge source. Failures are
		/// rethrown as an ApplicationException naming the index file. Pooled buffers of both trees
		/// are returned whether or not the passes succeed.
		/// </summary>
		public void Export(string indexFilePath, byte[] dataKey, Func<IndexMetaEntry, IndexMapEntryCache, IndexMap> extraDataConverter,
			Action<IIndexTreeDirectory> exportAction, Action<long, long> onProgress)
		{
			IndexTree tree = null;
			try
			{
				var indexEntries = Index.GetEntriesFromClientIndex(indexFilePath, dataKey, false, true, true, false,
					null, onProgress);
				var hasNoMerge = Export(indexEntries, extraDataConverter, exportAction, null);
				if (hasNoMerge)
					return;

				logger.Debug($"Merging plug-in entries");
				indexEntries = Index.GetEntriesFromClientIndex(indexFilePath, dataKey, false, true, true, false,
					null, onProgress);
				tree = CreateRoot();
				tree.Export(indexEntries, extraDataConverter, exportAction, this);
			}
			catch (Exception e)
			{
				throw new ApplicationException("Error converting " + indexFilePath + ": " + e.Message, e);
			}
			finally
			{
				tree?.ReturnPooledBuffers();
				this.ReturnPooledBuffers();
			}
		}

		/// <summary>
		/// Processes entries in one ordered pass and returns true when no top-level folder is left
		/// waiting for a merge. When mergePluginTree is set, UNC and plugin entries are skipped.
		/// Only top-level folders with a kept-back counterpart in that tree are rebuilt, and each
		/// is merged with its counterpart before export.
		/// </summary>
		private bool Export(IEnumerable<IndexMetaEntry> entries,
			Func<IndexMetaEntry, IndexMapEntryCache, IndexMap> extraDataConverter,
			Action<IIndexTreeDirectory> exportAction, IIndexTreeDirectory mergePluginTree)
		{
			var dirLevels = new List<IndexTreeDirectory>(128);

			var currentDir = (IndexTreeDirectory)this;
			var hasUnprocessedPluginEntries = false;
			var dirType = DirectoryType.Normal;
			// Candidates kept back by the first pass: Normal top-level folders that have children.
			var mergeRoots = mergePluginTree?.FolderNodes?.Where(f => f.Type == DirectoryType.Normal && f.HasNodes)
				.OfType<IndexTreeRootDirectory>().ToArray();
			IndexTreeRootDirectory mergeRoot = null;
			foreach (var entry in entries)
			{
				var entryPath = entry.PathData;
				if (!knowSeparator)
				{
					Helper.GetSeparatorFromPath(entry.PathData);
					knowSeparator = true;
				}

				var isUncPath = false;
				// Leading separators are stripped, and exactly two mark a UNC path. When any were
				// stripped, one trailing separator is dropped too. Example: "\\srv\share\" becomes
				// "srv\share" with isUncPath true.
				for (var p = 0; p < entryPath.Length; p++)
					if (entryPath[p] != Helper.Separator)
					{
						if (p > 0)
						{
							if (entryPath[entryPath.Length - 1] == Helper.Separator)
								entryPath = entryPath.Substring(p, entryPath.Length - 1 - p);
							else
								entryPath = entryPath.Substring(p);
							isUncPath = p == 2;
						}

						break;
					}

				if (entryPath.Length == 0)
					continue;
				var entryPathLength = entryPath.Length;


				var currentDirType = DirectoryType.Normal;
				dirType = DirectoryType.Normal;
				if (isUncPath)
				{
					if (mergePluginTree != null)
						continue;
					currentDirType = dirType = DirectoryType.Unc;
				}
				else if ((entryPath[0] == 'P' || entryPath[0] == 'p') && entryPath.Length > 1 && entryPath[1] != ':' &&
				         entryPath.StartsWith("Plugin:", StringComparison.OrdinalIgnoreCase))
				{
					if (mergePluginTree != null)
						continue;
					// The first plugin entry closes the current mount point. A pending Normal
					// root, or the share of a pending UNC host, is exported, and the stack
					// restarts at the root.
					if (!hasUnprocessedPluginEntries)
					{
						hasUnprocessedPluginEntries = true;
						var dirLevelsCount = dirLevels.Count;
						if (dirLevelsCount > 0)
						{
							var firstdir = dirLevels[0];
							if (firstdir.Type == DirectoryType.Normal)
								exportAction(firstdir);
							else if (firstdir.Type == DirectoryType.Unc && dirLevelsCount > 1)
							{
								var seconddir = dirLevels[1];
								if (seconddir.Type == DirectoryType.Unc)
									exportAction(seconddir);
							}

							dirLevels.Clear();
						}

						currentDir = this;
					}

					// Rewrites entryPath in place and sets dirType. Entries it rejects are
					// skipped, and the length checks that follow use the rewritten path.
					if (!Helper.ParsePluginEntryPath(ref entryPath, entry, out dirType, false))
						continue;
					currentDirType = DirectoryType.Plugins;
					entryPathLength = entryPath.Length;
				}

				// A trailing separator is trimmed so that a directory's name is its last segment.
				// endTrimIdx then marks the last character of that name.
				var lastSeparatorIdx = entryPath.LastIndexOf(Helper.Separator);
				var endTrimIdx = entryPath.Length - 1;
				if (lastSeparatorIdx == endTrimIdx)
				{
					entryPath = entryPath.TrimEnd(Helper.Separators);
					lastSeparatorIdx = entryPath.LastIndexOf(Helper.Separator);
					entryPathLength--;
					endTrimIdx--;
				}

				// The index of the last separator equals the parent's PathLength. Example:
				// "C:\a\f" gives 4, the PathLength of "C:\a". A value of 0 means a top-level
				// entry.
				var parentDirLength = lastSeparatorIdx >= 0 ? lastSeparatorIdx : 0;
				if ((parentDirLength > 0) &&
				    ((mergeRoots == null) || (mergeRoot == null) || entryPath.StartsWith(mergeRoot.FolderName)))
				{
					// In the merge pass, nested entries are skipped until a top-level folder with
					// a kept-back counterpart has been seen.
					if (mergeRoots != null && mergeRoot == null)
						continue;

					IndexTreeDirectory parentDir;
					// Fast path for an entry in the same folder as the previous entry, because
					// currentDir is the previous entry's parent.
					if ((currentDir.PathLength == parentDirLength) && ComparePaths(entryPath, dirLevels, parentDirLength))
						parentDir = currentDir;
					else if(dirType == DirectoryType.Plugins)
					{
						// A plugin path's parent is searched for only when it is no deeper than
						// the deepest open level and no shallower than currentDir.
						if(dirLevels.Count == 0 || parentDirLength > dirLevels.Last().PathLength)
							parentDir = null;
						else if (currentDir.PathLength <= parentDirLength)
							parentDir = FindParentDir(entryPath, dirLevels, parentDirLength);
						else
							parentDir = null;
					}
					else
					{
						// Unwinds the stack from the deepest level. Only a level that ends at
						// parentDirLength is compared with the name just before the last
						// separator. Levels are popped until the parent is found. Popping level 0
						// of a Normal root merges it with mergeRoot, or else exports it unless it
						// has an IndexGuid. Popping level 1 under a UNC host exports the share.
						// Example: for "C:\a\b\f", dirCompareIdx goes from 6 to 5, where "b" is
						// compared.
						var dirCompareIdx = lastSeparatorIdx;
						parentDir = null;
						for (var i = dirLevels.Count - 1; i >= 0; i--)
						{
							var dir = dirLevels[i];
							var foundDir = false;
							if (dir.PathLength == parentDirLength)
							{
								dirCompareIdx -= dir.FolderName.Length;
								foundDir = currentDirType == DirectoryType.Plugins ? ComparePaths(  entryPath,  dirLevels,  parentDirLength )
									: ComparePathPart(entryPath, dir, dirCompareIdx);
								dirCompareIdx--;
							}

							if (foundDir)
							{
								parentDir = dir;
								break;
							}

							if (i == 0)
							{
								if (dir.Type == DirectoryType.Normal)
								{
									if (mergeRoot != null)
										dir.Merge(mergeRoot);
									else if (!((dir as IndexTreeRootDirectory)?.IndexGuid).HasValue)
										exportAction(dir);
								}
							}
							else if (i == 1)
							{
								var firstdir = dirLevels[0];
								if (firstdir.Type == DirectoryType.Unc)
									exportAction(dir);
							}

							dirLevels.RemoveAt(i);
						}
					}

					// No open level fits, so the chain is rebuilt from the root. Each intermediate
					// folder is found among existing children or created, then pushed onto the
					// stack. A created folder shares the mount point's entry cache, or gets a new
					// cache while no root is on the stack.
					if (parentDir == null)
					{
						dirLevels.Clear();

						var pathParts = entryPath.Split(Helper.Separators, StringSplitOptions.RemoveEmptyEntries);
						var partDir = (IndexTreeDirectory)this;
						var partDirPathLength = partDir.PathLength;
						string path = null;
						for (var d = 0; d < pathParts.Length - 1; d++)
						{
							var part = pathParts[d];
							path = path.IsNullOrEmpty() ? part : path + Helper.SeparatorAsString + part;

							IndexTreeDirectory tmpDir;
							if ((partDir.FolderNodes == null) || ((tmpDir =
								partDir.FolderNodes.FirstOrDefault(f =>
									f.FolderName == part)) == null))
							{
								// Intermediate folders are created with this entry as their
								// DirectoryEntry, so a file whose folders were never listed throws
								// here.
								if (!(entry.Entry is DirectoryEntry directoryEntry))
									throw new Exception("DirectoryEntry expected for {0}".FormatWith(entry.PathData));

								partDirPathLength = partDirPathLength == 0
									? part.Length
									: partDirPathLength + 1 + part.Length;
								var tempType = partDir == this ? dirType : DirectoryType.Normal;
								var root = GetRoot(dirLevels);
								if (root == null)
								{
									var cachedEntries = new IndexMapEntryCache();

									tmpDir = partDir.AddDirectory(part, directoryEntry, partDirPathLength, tempType, null,
										cachedEntries);
								}
								else
								{
									tmpDir = partDir.AddDirectory(part, directoryEntry, partDirPathLength, tempType, null,
										root.CachedEntries);
								}

								// A top-level folder created for a plugin path is marked Plugins.
								if ((partDir == this) && (currentDirType == DirectoryType.Plugins))
									tmpDir.Type = currentDirType;
							}

							partDir = tmpDir;
							partDirPathLength = partDir.PathLength;
							dirLevels.Add(tmpDir);
						}

						parentDir = partDir;
					}

					currentDir = parentDir;
				}
				else
				{
					// A top-level entry closes the previous mount point, which ExportRoot merges,
					// exports or keeps back.
					if (dirLevels.Count > 0)
					{
						ExportRoot(dirLevels, exportAction, mergeRoot, dirType);
						dirLevels.Clear();
					}

					if (mergePluginTree != null)
					{
						// In the merge pass, only a top-level folder whose name matches a
						// kept-back root is rebuilt. The match also sets mergeRoot for the nested
						// entries that follow.
						mergeRoot = (mergeRoots != null)
							? mergeRoots.FirstOrDefault(f => f.FolderName.Equals(entryPath))
							: null;

						if (mergeRoot == null)
							continue;
					}

					currentDir = this;
				}

				switch (entry.Entry)
				{
					case LogicalFileEntry _:
						// The file name runs from just after the last separator to endTrimIdx.
						// GetRoot supplies the mount point's entry cache to the extra-data
						// converter.
						var fileName = entryPath.Substring(lastSeparatorIdx + 1, endTrimIdx - lastSeparatorIdx);
						currentDir.AddFile(fileName, (LogicalFileEntry)entry.Entry,
							extraDataConverter(entry, GetRoot(dirLevels).CachedEntries));
						break;
					case DirectoryEntry _:
						var dirName = lastSeparatorIdx == -1
							? entryPath
							: entryPath.Substring(lastSeparatorIdx + 1, endTrimIdx - lastSeparatorIdx);
						var newDirType = currentDir == this ? dirType : DirectoryType.Normal;
						var root = GetRoot(dirLevels);
						// A top-level directory starts a new mount point. After plugin entries, an
						// existing folder of the same name is reused instead of being added again.
						// In the merge pass, the new root shares the kept-back root's cache.
						if (root == null)
						{
							IndexTreeDirectory addedDir = null;
							if (hasUnprocessedPluginEntries && currentDir.FolderNodes != null)
							{
								addedDir =
									currentDir.FolderNodes.FirstOrDefault(f => f.FolderName.Equals(dirName));
							}

							if (addedDir == null)
							{
								var cachedEntries = mergeRoot != null
									? mergeRoot.CachedEntries
									: new IndexMapEntryCache();
								addedDir = currentDir.AddDirectory(dirName, (DirectoryEntry)entry.Entry,
									entryPathLength, newDirType, extraDataConverter(entry, cachedEntries), cachedEntries);
							}

							dirLevels.Add(addedDir);
						}
						else
						{
							var dir = currentDir.AddDirectory(dirName, (DirectoryEntry)entry.Entry, entryPathLength,
								newDirType,
								extraDataConverter(entry, root.CachedEntries), root.CachedEntries);
							dirLevels.Add(dir);
						}

						// Directly under the root, the folder takes this entry's type when the
						// entry is a plugin path or the folder was already marked Plugins. So a
						// Plugins folder reached by a normal path becomes Normal.
						if ((currentDir == this) && ((currentDirType == DirectoryType.Plugins) ||
						                            (dirLevels[dirLevels.Count - 1].Type == DirectoryType.Plugins)))
							dirLevels[dirLevels.Count - 1].Type = currentDirType;
						break;
					default:
						throw new ApplicationException(string.Format("Unexpected entry type ({0} - {1}) for {2}",
							entry.Entry.GetType(), entry.Entry.EntryType, entry.PathData));
				}
			}

			// The last open mount point is finished after the loop.
			if (dirLevels.Count > 0)
				ExportRoot(dirLevels, exportAction, mergeRoot, dirType);

			// Only a pass that met plugin entries can ask for a second pass.
			if (!hasUnprocessedPluginEntries)
				return true;

			// After plugin entries, top-level folders were left open. A "Legacy" folder is
			// exported first. Then each Normal or Plugins folder with children is exported, unless
			// it has an IndexGuid, in which case a merge pass is requested.
			var legacyDir = FolderNodes.FirstOrDefault(f => f.FolderName == "Legacy");
			if (legacyDir != null)
				exportAction(legacyDir);

			hasUnprocessedPluginEntries = false;
			var normalMountPoints = FolderNodes
				.Where(f => ((f.Type == DirectoryType.Normal) || (f.Type == DirectoryType.Plugins)) && f.HasNodes)
				.ToList();
			foreach (var mountPoint in normalMountPoints)
			{
				var rootMount = (IndexTreeRootDirectory)mountPoint;
				if (!rootMount.IndexGuid.HasValue)
					exportAction(rootMount);
				else
				{
					IndexTreeDirectory.Logger.Debug("Plugin requires a merge of Index for {0}", rootMount.FileName);
					hasUnprocessedPluginEntries = true;
				}
			}

			return !hasUnprocessedPluginEntries;
		}

		/// <summary>
		/// Finishes the mount point at the bottom of the stack. A Normal root is skipped when
		/// directoryType is Plugins. In the merge pass it is merged with mergeRoot and exported;
		/// otherwise it is kept back if it has an IndexGuid and exported if not. A UNC host exports
		/// its level-1 share unless the share has an IndexGuid. Plugins roots wait for the end of
		/// the pass.
		/// </summary>
		private void ExportRoot(List<IndexTreeDirectory> dirLevels, Action<IIndexTreeDirectory> exportAction,
			IndexTreeRootDirectory mergeRoot, DirectoryType directoryType)
		{
			var firstDir = dirLevels[0];
			switch (firstDir.Type)
			{
				case DirectoryType.Normal:
					if (directoryType == DirectoryType.Plugins)
						return;
					if (mergeRoot != null)
						firstDir.Merge(mergeRoot);
					else if (((firstDir as IndexTreeRootDirectory)?.IndexGuid).HasValue)
						return;
					exportAction(firstDir);
					break;

				case DirectoryType.Unc:
					if (dirLevels.Count > 1 && dirLevels[1] is IndexTreeUncShare share &&
					    (!share.IndexGuid.HasValue))
						exportAction(share);
					break;

				case DirectoryType.Plugins:
					break;

				default:
					logger.Error($"Unknown type {firstDir.Type} for mount point {firstDir.FolderName}");
					break;
			}
		}

		/// <summary>
		/// Returns the mount point whose entry cache nested entries share: level 0, or for a UNC
		/// host the share at level 1. It returns null when that level is missing or is not a root
		/// directory.
		/// </summary>
		private IndexTreeRootDirectory GetRoot(List<IndexTreeDirectory> dirLevels)
		{
			if (dirLevels.Count == 0)
				return null;

			var root = dirLevels[0];
			if (root.Type == DirectoryType.Unc)
			{
				if (dirLevels.Count < 2)
					return null;
				return dirLevels[1] as IndexTreeRootDirectory;
			}

			return root as IndexTreeRootDirectory;
		}

		/// <summary>
		/// Optionally prints the mount point first, then saves it with a ConvertedThumbprintMapper
		/// over legacyHashMap and a 64 KiB scratch buffer.
		/// </summary>
		public void ExportMountPoint(IIndexTreeDirectory mountPoint, string outputFolderPath, BackupLayout layout,
			IndexHeader indexHeader, Dictionary<Thumbprint, Thumbprint> legacyHashMap, TextWriter writer = null)
		{
			//We pass in a shared buffer, since we can assume that this is run within a single threaded number of tasks
			var buffer = new byte[65536];
			if (writer != null)
				mountPoint.Print(writer, string.Empty, Helper.SeparatorAsString, true);
			mountPoint.SaveToFile(outputFolderPath, layout, indexHeader, new ConvertedThumbprintMapper(legacyHashMap),
				buffer);
		}


		/// <summary>
		/// Returns buffers through each top-level folder's ReturnOwnPooledBuffers.
		/// </summary>
		public override void ReturnPooledBuffers()
		{
			if (HasFolderNodes)
			{
				foreach (var folder in this.FolderNodes)
				{
					folder.ReturnOwnPooledBuffers();
				}
			}
		}

		/// <summary>
		/// UNC hosts are printed with two leading Path.DirectorySeparatorChar characters and other
		/// mount points as name plus separator. Each is followed by its subtree.
		/// </summary>
		public void Print(TextWriter writer)
		{
			if (!HasFolderNodes)
			{
				writer.WriteLine("No entries.");
				return;
			}

			foreach (var folder in FolderNodes)
			{
				if (folder.Type == DirectoryType.Unc)
					writer.WriteLine("{0} - {2}{2}{1}{3}", folder.EntryType, folder.FileName,
						Path.DirectorySeparatorChar, Helper.SeparatorAsString);
				else
					writer.WriteLine("{0} - {1}{2}", folder.EntryType, folder.FileName, Helper.SeparatorAsString);
				folder.Print(writer, string.Empty, Helper.SeparatorAsString, false);
			}
		}
	}
}
