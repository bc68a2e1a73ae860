/*
 * Converts a legacy Gen2 backup index into a date-named folder of Gen3 mount point index files
 * plus a layout file, then checks the result against the original. ConvertIndex builds a fresh key
 * table, a version 8 layout and an index header from IndexTreeHelper values, and exports the
 * legacy index through a root tree node that writes each mount point. It saves the layout once the
 * export is done. VerifyIndex reopens that folder and checks the layout and every mount point's
 * index header against the same helper-built values. VerifyIndexEntries then walks each legacy
 * entry in order and finds its directory or file in a lazily loaded Gen3 directory listing tree,
 * whose index streams come from the cache in BackupIndexStreamProvider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Collections.Concurrent;
using System.Threading;
using Garmevan.StoragePlatform.Indexing;
using Index = Garmevan.StoragePlatform.Indexing.Index;
using Garmevan.StoragePlatform.Indexing.Gen2.Conversion;
using Garmevan.StoragePlatform.Indexing.Gen3;
using Renvinex.Utilities;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.Strings;
using static Renvinex.Utilities.Storage;

using Gen3HierarchySummaryNode = Garmevan.StoragePlatform.Indexing.Gen3.Hierarchy;

namespace Garmevan.StoragePlatform.StorageServer.Tasks.Gen2.DataConversion
{
	/// <summary>
	/// One instance serves one account and one backups directory, and its helper is reused by
	/// conversion and verification.
	/// </summary>
	internal class IndexConverter
	{
		/// <summary>
		/// Static, so the nested BackupIndexStreamProvider logs through the same logger.
		/// </summary>
		private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
		/// <summary>
		/// Written into every converted header, and VerifyIndex rejects any header whose comparator
		/// differs.
		/// </summary>
		private const string FILENAME_COMPARATOR = "filename";

		private readonly string backupsDir;
		private readonly AccountSettings accountSettings;
		private readonly System.Action<long, long> onProgress;
		private readonly IThumbprintMapper thumbprintMapper;
		/// <summary>
		/// Handed unchanged to every mount point's SaveToFile call during export.
		/// </summary>
		private readonly byte[] scratchBuffer;
		/// <summary>
		/// Parsed once in the constructor, so an account string that is not a GUID makes
		/// construction throw a FormatException.
		/// </summary>
		private readonly Guid parsedAccountGuid;

		private IndexTreeHelper indexTreeHelper;
		private static CompareIndexMapKeys mapKeysComparer;
		private static CompareBackupSetInfo backupSetInfoComparer;
		/// <summary>
		/// Created on first use and then kept, so the separator that VerifyIndexEntries detects
		/// stays on the same helper that the later directory checks read.
		/// </summary>
		private IndexTreeHelper Helper => indexTreeHelper ?? (indexTreeHelper = new IndexTreeHelper(logger));


		public IndexConverter(
			string backupsDir,
			string accountGuid,
			AccountSettings accountSettings,
			Action<long, long> onProgress,
			IThumbprintMapper thumbprintMapper,
			byte[] scratchBuffer
		)
		{
			this.backupsDir = backupsDir;
			this.accountSettings = accountSettings;
			this.onProgress = onProgress;
			this.thumbprintMapper = thumbprintMapper;
			this.scratchBuffer = scratchBuffer;
			parsedAccountGuid = Guid.Parse(accountGuid);
		}


		/// <summary>
		/// Needs backupInfo.FileName to name an index file in backupsDir. The output goes to a
		/// sibling folder named after the backup date, and VerifyIndex later looks for that same
		/// folder.
		/// </summary>
		public void ConvertIndex(BackupInfo backupInfo, byte[] userKey, byte[] dataKey)
		{
			var date = backupInfo.Date;
			// A 14-digit stamp from year down to second, so two backups in the same second share
			// one output folder.
			var backupSubFolder = backupInfo.Date.ToString("yyyyMMddHHmmss");
			var outputFolderPath = Formatting.CombinePath(backupsDir, backupSubFolder);

			// Any output left by an earlier run is removed first, so a rerun starts from an empty
			// folder.
			FileSystem.DeleteDirectory(outputFolderPath);

			// A new random 32-byte layout key is made on every run, so converting the same backup
			// twice gives different key tables.
			byte[] backupLayoutKey = new byte[32].FillWithRandomData();
			byte[] transportKey = CryptoUtils.CalcTransportKey(parsedAccountGuid, date, dataKey);
			var keyTable = new KeyTable(backupLayoutKey);

			// The user key is optional, while the data and transport keys are always added;
			// VerifyIndex later requires at least two keys in the table.
			if (userKey != null)
				keyTable.AddEncryptedKey(userKey);
			keyTable.AddEncryptedKey(dataKey);
			keyTable.AddEncryptedKey(transportKey);

			// Version 8 and the empty backup set are the values VerifyIndex checks for in the
			// layout and the index headers.
			var layout = new BackupLayout(8)
			{
				Path = Formatting.CombinePath(outputFolderPath, backupSubFolder + ".layout"),
				AccountGuid = parsedAccountGuid,
				BackupDate = date,
				BackupSet = Guid.Empty,
				KeyTable = keyTable,
			};
			layout.MountTable = new MountTable(layout.Version);

			var helper = Helper;

			// One key list feeds both the header and the legacy extra-data conversion below, so
			// both use the same keys.
			var mapKeys = helper.GetIndexMapKeys();

			var header = new IndexHeader
			{
				AccountGuid = layout.AccountGuid,
				Comparator = FILENAME_COMPARATOR,
				CaseSensitive = false,
				BackupDate = layout.BackupDate,
				OS = accountSettings.GetValueOrDefault("ClientOS", "Windows"),
				DataFormats = helper.GetDataFormats(),
				MapKeys = mapKeys,
				BackupSet = layout.BackupSet,
				BackupSetInfos = helper.GetBackupSetInfos(layout),
				ExtraMap = helper.GetIndexHeaderExtraMap(mapKeys),
			};

			var rootNode = IndexTree.CreateRoot();

			var indexFilePath = Formatting.CombinePath(backupsDir, backupInfo.FileName);

			// Reads the legacy index with the data key and converts each entry's legacy extra data
			// into an index map. It calls the mount point callback to write that mount point's
			// index file and reports progress through onProgress.
			rootNode.Export(
				indexFilePath,
				dataKey,
				(metaEntry, cachedEntries) => IndexMetaEntry.ConvertLegacyExtraDataToIndexMap(metaEntry.ExtraData, metaEntry.Entry?.LastModifiedSafe, mapKeys, cachedEntries),
				mountPoint => { mountPoint.SaveToFile(outputFolderPath, layout, header, thumbprintMapper, scratchBuffer); },
				onProgress
			);

			// Written only after Export returns, when every mount point callback has already been
			// given the layout.
			using (var fs = Storage.CreateFile(layout.Path))
			{
				layout.SaveToStream(fs);
			}
			// The extra map's pooled buffers are handed back and the reference cleared once
			// nothing else needs the header.
			if (header.ExtraMap != null)
			{
				header.ExtraMap.ReturnPooledBuffers();
				header.ExtraMap = null;
			}

			if (backupInfo.IsRollup)
			{
				var newBackup = new BackupInfo(outputFolderPath)
				{
					IsRollup = true,
				};
			}
		}

		/// <summary>
		/// Throws on the first mismatch, so success means the folder, the layout and every mount
		/// point header matched. After that, every legacy entry must be found in the new indexes.
		/// </summary>
		public void VerifyIndex(BackupInfo backupInfo, byte[] userKey, byte[] dataKey, CancellationToken cancellationToken)
		{
			var date = backupInfo.Date;
			var backupSubFolder = backupInfo.Date.ToString("yyyyMMddHHmmss");
			var outputFolderPath = Formatting.CombinePath(backupsDir, backupSubFolder);

			// ConvertIndex must have run for this backup first, because the folder path is rebuilt
			// from the date the same way.
			if (!FileSystem.DirectoryExists(outputFolderPath))
				throw new Exception($"Unable to find the new Backup folder with indexes {backupInfo}");

			var newBackup = new BackupInfo(outputFolderPath);

			if (newBackup.IsRollup != backupInfo.IsRollup)
			{
				string newState = newBackup.IsRollup ? "a Rollup" : "not a Rollup";
				string oldState = backupInfo.IsRollup ? "a Rollup" : "not a Rollup";
				throw new Exception($@"The new backup folder is {newState}, but the original backup index is {oldState} {backupInfo}. {backupInfo.FullPath}");
			}

			string layoutFile = newBackup.LayoutPath;
			if (!FileSystem.FileExists(layoutFile))
				throw new Exception("Layout file does not exist: " + layoutFile);

			// Opened with the caller's user and data keys.
			var layout = new BackupLayout(layoutFile, userKey, dataKey);

			if (layout.Version != 8)
				throw new Exception($"Unexpected layout version: {layout.Version}. {layoutFile}");

			if (layout.BackupDate != date)
				throw new Exception($"Backup date in the layout is {layout.BackupDate}, not the actual backup date {date}. {layoutFile}");

			if (layout.AccountGuid != parsedAccountGuid)
				throw new Exception($"Account GUID in the layout is {layout.AccountGuid}, not the actual Account GUID {parsedAccountGuid}. {layoutFile}");

			if (layout.KeyTable == null)
				throw new Exception($"No key table in the layout {newBackup}. {layoutFile}");

			// At least the data key and the transport key that ConvertIndex always adds must be
			// present.
			int keyCount = layout.KeyTable.Count;
			if (keyCount < 2)
				throw new Exception($"The key table in the layout {newBackup} contains {(keyCount == 0 ? "no keys" : "only 1 key")}. {layoutFile}");

			var mountTable = layout.MountTable;
			if (mountTable.Count == 0)
				throw new Exception($"Mount table in the layout {newBackup} contains no mount points. {layoutFile}");

			// Cancellation is checked once per mount point, before its index file is opened.
			foreach (MountTableEntry entry in mountTable)
			{
				cancellationToken.ThrowIfCancellationRequested();

				string indexFile = Formatting.CombinePath(outputFolderPath, $"{entry.IndexId}{Storage.DotIndexExtension}");
				logger.Debug("Verifying backup index {0}", indexFile);
				if (!FileSystem.FileExists(indexFile))
					throw new Exception("Index file does not exist: " + indexFile);

				// The index is decrypted with the key from the layout's key table, not with the
				// data key passed in.
				using (var indexStream = Index.GetStreamForClientFile(indexFile, layout.KeyTable.Key, onProgress))
				{
					var entries = Index.GetEntriesFromClientStream(indexStream, layout, entry.IndexId, out byte version, null, true, true, true, null, false, false, null);

					if (version != 8)
						throw new Exception($"Unexpected index version: {version}. {indexFile}");

					// The first entry of an index carries its header, so an empty index cannot be
					// verified.
					var indexHeaderEntry = entries.FirstOrDefault();
					if (indexHeaderEntry == null)
						throw new Exception($"Index contains no entries. {indexFile}");
					var indexHeader = indexHeaderEntry.Header;
					if (indexHeader.AccountGuid != parsedAccountGuid)
						throw new Exception($"Account GUID in the index header is {indexHeader.AccountGuid}, not the actual Account GUID {parsedAccountGuid}. {indexFile}");

					if (indexHeader.Comparator != FILENAME_COMPARATOR)
						throw new Exception($"Comparator in the index header is {indexHeader.Comparator}, not 'filename'. {indexFile}");

					if (indexHeader.CaseSensitive)
						throw new Exception($"Case sensitivity in the index header is 'true', not 'false'. {indexFile}");

					if (indexHeader.BackupDate != date)
						throw new Exception($"Backup date in the index header is {indexHeader.BackupDate}, not the actual backup date {date}. {indexFile}");

					string os = accountSettings.GetValueOrDefault("ClientOS", "Windows");
					if (indexHeader.OS != os)
						throw new Exception($"OS in the index header is {indexHeader.OS}, not '{os}'. {indexFile}");

					// SequenceEqual is order-sensitive, so the same formats in another order also
					// fail.
					if (indexHeader.DataFormats == null || !indexHeader.DataFormats.SequenceEqual(Helper.GetDataFormats()))
						throw new Exception("DataFormats in the index header is not as expected. " + indexFile);

					// Keys are matched by the Deduplicate flag and Name only, through the comparer
					// below.
					if (indexHeader.MapKeys == null || !indexHeader.MapKeys.SequenceEqual(Helper.GetIndexMapKeys(), MapKeysComparer))
						throw new Exception("MapKeys in the index header is not as expected. " + indexFile);

					if (!indexHeader.BackupSet.Equals(layout.BackupSet))
						throw new Exception($"BackupSet in the index header is {indexHeader.BackupSet}, not {layout.BackupSet} from the layout. {indexFile}");

					if (indexHeader.BackupSetInfos == null || !indexHeader.BackupSetInfos.SequenceEqual(Helper.GetBackupSetInfos(layout), BackupSetInfoComparer))
						throw new Exception("BackupSetInfos in the index header is not as expected. " + indexFile);

					if (indexHeader.ExtraMap == null || !VerifyExtraMap(indexHeader.ExtraMap))
						throw new Exception("ExtraMap in the index header is not as expected. " + indexFile);
				}
			}

			// Runs only after every header has passed, and it rereads the legacy index entry by
			// entry.
			VerifyIndexEntries(backupInfo, newBackup, dataKey, cancellationToken);
		}


		/// <summary>
		/// Returns true when the counts match and every expected entry has a same-named entry with
		/// the same IsReferenceEntry flag. The LastModifiedResolution entry must also carry the
		/// little-endian Int32 value 1.
		/// </summary>
		private bool VerifyExtraMap(IndexMap extraMap)
		{
			var helper = Helper;
			// Built with null map keys, whereas ConvertIndex passed the real key list when it
			// built the header.
			var expectedExtraMap = helper.GetIndexHeaderExtraMap(null);

			if (extraMap.Count != expectedExtraMap.Count)
				return false;

			foreach (var entry in expectedExtraMap)
			{
				//using FirstOrDefault instead of Contains because a comparator has not been implemented on IndexMapEntry at the time of writing
				var sameEntry = extraMap.FirstOrDefault(e => e.Key.Name.Equals(entry.Key.Name));

				if (sameEntry == null)
					return false;

				if (sameEntry.IsReferenceEntry != entry.IsReferenceEntry)
					return false;

				//it is relatively easy to test this, and should be meaningful since it is explitily stating the entry does not have a known source of how to resolve its value
				if (sameEntry.Key == KnownIndexMapKeys.LastModifiedResolution)
				{
					// For example, Data of 01 00 00 00 reads as 1 and passes, while null data or
					// 00 00 00 00 fails.
					if (sameEntry.Data == null || ByteOrderConverter.ToInt32(sameEntry.Data, byteOrder: ByteOrder.LittleEndian) != 1)
						return false;
				}
			}

			return true;
		}


		/// <summary>
		/// Streams the legacy entries in order and keeps a current directory listing in parent. A
		/// directory entry moves parent, and a file entry must be found in parent's files or in one
		/// of its subdirectories. This relies on each file coming after a directory entry.
		/// </summary>
		private void VerifyIndexEntries(BackupInfo oldBackup, BackupInfo gen3Backup, byte[] dataKey, CancellationToken cancellationToken)
		{
			// Assigned before gen3Backup.Layout is read on the next line.
			gen3Backup.DataKey = dataKey;

			var layout = new LayoutProvider(gen3Backup.Layout);

			// Disposing the provider closes every index stream it cached during the walk.
			using (var backupIndexFiles = new BackupIndexStreamProvider(layout, gen3Backup.FullPath))
			{
				var directoryListingLoader = new Gen3HierarchySummaryNode.DirectoryListingLoader(
					layout,
					backupIndexFiles,
					cancellationToken,
					logger,
					false, true, false
				);

				// The root's children are loaded on demand through the loader's LoadMountPoints.
				var newBackupRoot = CreateDirectoryListingForBackup(gen3Backup, directoryListingLoader, cancellationToken);

				string gen2BackupIndex = oldBackup.FullPath;

				logger.Debug("Verifying entries in backup index {0}", gen2BackupIndex);

				var indexEntries = Index.GetEntriesFromClientIndex(gen2BackupIndex, dataKey, true, true, true, false, null, onProgress);

				// Null until the first directory entry, so a file that appears before any
				// directory throws.
				Gen3HierarchySummaryNode.DirectoryListing parent = null;
				bool separatorFound = false;

				var helper = Helper;

				foreach (IndexMetaEntry entry in indexEntries)
				{
					string path = entry.PathData;

					if (!separatorFound)
					{
						separatorFound = true;
						// Called once, on the first entry's path, before the directory branch
						// reads helper.Separator.
						helper.GetSeparatorFromPath(path);
					}

					// Plugin paths are rewritten by ParsePluginEntryPath, and entries it rejects
					// are skipped rather than treated as failures.
					bool isPluginEntry = path.StartsWith("PLUGIN", StringComparison.OrdinalIgnoreCase);

					if (entry.Entry is LogicalFileEntry lfEntry)
					{
						if (isPluginEntry && !helper.ParsePluginEntryPath(ref path, entry, out var _, true))
						{
							continue;
						}

						if (parent == null)
						{
							throw new Exception($"File with path hash {Conversion.ToHex(lfEntry.PathHash)} {gen3Backup} is not preceded with a directory entry");
						}
						// The listings' paths are joined with this platform's separator, so the file's path is read in the same form.
						path = path.LocalizeSeparators();

						// When the file lies outside the current listing, its parent directory is
						// looked up again from the root, and that result becomes the new current
						// listing.
						if (!path.StartsWith(parent.Path, StringComparison.Ordinal))
						{
							parent = newBackupRoot.FindSubDirectoryListing(Formatting.GetParentDir(path), true);
							if (parent == null)
							{
								throw new Exception($"Could not find file entry with path hash {Conversion.ToHex(lfEntry.PathHash)} {gen3Backup} in the new backup indexes");
							}
						}

						// Files are loaded lazily, only the first time a listing is checked.
						if (!parent.FilesLoaded)
							parent.OnLoadNodes(parent);

						if (!parent.Files.Any())
						{
							throw new Exception($"Could not find file entry with path hash {Conversion.ToHex(lfEntry.PathHash)} {gen3Backup} in the new backup indexes (the new directory listing has no files)");
						}

						// Skips the parent path and one separator. For example, parent C:\Docs (7
						// chars) and path C:\Docs\a.txt give fileIndex 8 and fileName a.txt.
						int fileIndex = parent.Path.Length + 1;
						if (path.Length <= fileIndex || !path.StartsWith(parent.Path))
						{
							throw new Exception($"Unexpected file name in file entry with path hash {Conversion.ToHex(lfEntry.PathHash)} {gen3Backup} could not be verified");
						}

						string fileName = path.Substring(fileIndex);
						// A name that still contains a separator means the file sits deeper than
						// parent, so the listing of its real parent directory is tried once before
						// failing.
						if (!parent.Files.ContainsKey(fileName))
						{
							// A separator at position 0 does not count, so only names with a
							// separator after their first character take this path.
							if (fileName.IndexOfAny(Storage.PathSeparators) > 0)
							{
								string newPath = Formatting.GetParentDir(path);
								parent = parent.FindSubDirectoryListing(newPath, true);
								if (parent == null)
								{
									throw new Exception($"Could not find file entry with path hash {Conversion.ToHex(lfEntry.PathHash)} {gen3Backup} in the new backup indexes");
								}

								if (!parent.FilesLoaded)
									parent.OnLoadNodes(parent);

								if (!parent.Files.Any())
								{
									throw new Exception($"Could not find file entry with path hash {Conversion.ToHex(lfEntry.PathHash)} {gen3Backup} in the new backup indexes (the new directory listing has no files)");
								}

								// The name is cut from the full path again, this time after the
								// deeper directory's path.
								fileIndex = newPath.Length + 1;
								if (path.Length <= fileIndex)
								{
									throw new Exception($"Unexpected file name in file entry with path hash {Conversion.ToHex(lfEntry.PathHash)} {gen3Backup} could not be verified");
								}

								fileName = path.Substring(fileIndex);
								if (parent.Files.ContainsKey(fileName))
								{
									logger.Trace("Found file entry with path hash {0}", Conversion.ToHex(lfEntry.PathHash));
									continue;
								}
							}

							// Reached when the name has no inner separator, or the deeper listing
							// also lacks it.
							throw new Exception($"Could not find file entry with path hash {Conversion.ToHex(lfEntry.PathHash)} {gen3Backup} in the new backup indexes");
						}

						logger.Trace("Found file entry with path hash {0}", Conversion.ToHex(lfEntry.PathHash));
					}
					else if (entry.Entry is DirectoryEntry dirEntry)
					{
						if (isPluginEntry && !helper.ParsePluginEntryPath(ref path, entry, out var _, true))
							continue;

						// The first directory is always looked up from the root.
						if (parent == null)
						{
							parent = newBackupRoot.FindSubDirectoryListing(path, true);
						}
						else
						{
							string parentPath = parent.Path;
							if (path.StartsWith(parentPath, StringComparison.Ordinal) //parent.Path is contained in the start path
								&& (parentPath[parentPath.Length - 1] == helper.Separator || (path.Length > parentPath.Length && path[parentPath.Length] == helper.Separator)) //but it is on a segment boundary (either the parent path ends with a segment separator or the start path has a segment separator after the length of the parent path)
								)
							{
								if (!parent.DirsLoaded)
									parent.OnLoadNodes(parent);

								if (!parent.Directories.Any())
								{
									throw new Exception($"Could not find directory entry with path hash {Conversion.ToHex(dirEntry.PathHash)} {gen3Backup} in the new backup indexes.  The new directory listing has no child directories in {parent.Path}");
								}

								// Takes the remainder after the parent path and its separator. For
								// example, parent C:\Docs and path C:\Docs\Sub give Sub, which is
								// looked up below the current listing.
								int childIndex = parentPath.Length + 1;
								if (path.Length <= childIndex || !path.StartsWith(parentPath))
								{
									throw new Exception($"Unexpected directory name in directory entry with path hash {Conversion.ToHex(dirEntry.PathHash)} {gen3Backup} could not be verified");
								}

								string childDir = path.Substring(childIndex);
								parent = parent.FindSubDirectoryListing(childDir, true);
							}
							else
							{
								// A directory outside the current listing, such as a sibling or a
								// return to a higher level, is looked up again from the root.
								parent = newBackupRoot.FindSubDirectoryListing(path, true);
							}
						}

						if (parent == null)
						{
							throw new Exception($"Could not find directory entry with path hash {Conversion.ToHex(dirEntry.PathHash)} {gen3Backup} in the new backup indexes");
						}

						logger.Trace("Found directory entry with path hash {0}", Conversion.ToHex(dirEntry.PathHash));
					}
					else
					{
						// Only file and directory entries are expected in a legacy index, so any
						// other type aborts verification.
						throw new ApplicationException($"Unexpected entry type {entry.Entry.EntryType} ({entry.Entry.GetType()}) for entry with path hash {Conversion.ToHex(entry.Entry.PathHash)}");
					}
				}
			}
		}

		/// <summary>
		/// The root listing is named after the backup's local time in round-trip format. Its mount
		/// points load lazily through the loader, and the summary context is built from the
		/// backup's own info.
		/// </summary>
		private Gen3HierarchySummaryNode.DirectoryListing CreateDirectoryListingForBackup(BackupInfo backup, Gen3HierarchySummaryNode.DirectoryListingLoader directoryListingLoader, CancellationToken cancellationToken)
		{
			string dateString = backup.Date.ToLocalTime().ToString("o");

			return new Gen3HierarchySummaryNode.DirectoryListing(
				dateString,
				backup.Date.ToLocalTime(),
				cancellationToken,
				null
			)
			{
				OnLoadNodes = directoryListingLoader.LoadMountPoints,
				Context = new BackupSummaryInfo(backup),
			};
		}

		/// <summary>
		/// Static and created on first use, so all instances share one comparer.
		/// </summary>
		private static CompareIndexMapKeys MapKeysComparer => mapKeysComparer ?? (mapKeysComparer = new CompareIndexMapKeys());

		private static CompareBackupSetInfo BackupSetInfoComparer => backupSetInfoComparer ?? (backupSetInfoComparer = new CompareBackupSetInfo());

		/// <summary>
		/// The hash uses Name alone, which stays consistent with Equals because equal keys always
		/// have equal names.
		/// </summary>
		private class CompareIndexMapKeys : IEqualityComparer<IndexMapKey>
		{
			public bool Equals(IndexMapKey x, IndexMapKey y)
			{
				if (x == null)
					return y == null;
				else if (y == null) return false;
				if (!x.Deduplicate.Equals(y.Deduplicate)) return false;
				return x.Name.Equals(y.Name);
			}
			public int GetHashCode(IndexMapKey codeh)
			{
				return codeh.Name.GetHashCode();
			}
		}

		/// <summary>
		/// Entries are equal when their Index, Id and Description all match. The hash uses only
		/// Description, which equal entries share.
		/// </summary>
		private class CompareBackupSetInfo : IEqualityComparer<BackupSetInfo>
		{
			public bool Equals(BackupSetInfo x, BackupSetInfo y)
			{
				if (x == null)
					return y == null;
				else if (y == null) return false;
				if (x.Index != y.Index) return false;
				if (!x.Id.Equals(y.Id)) return false;
				return x.Description.Equals(y.Description);
			}
			public int GetHashCode(BackupSetInfo codeh)
			{
				return codeh.Description.GetHashCode();
			}
		}

		/// <summary>
		/// Copies date, detail and mount point statistics totals from a BackupInfo.
		/// </summary>
		private class BackupSummaryInfo : Gen3HierarchySummaryNode.IBackupSummaryInfo
		{
			public BackupSummaryInfo(BackupInfo info)
			{
				Date = info.Date;
				Detail = info.Detail;
				MountPointStatistics stats = new MountPointStatistics(info.MountPointStats);
				TotalSize = stats.TotalSize;
				TotalFiles = stats.TotalFiles;
			}

			public DateTime Date { get; }
			public string Detail { get; }
			public long TotalSize { get; }
			public long TotalFiles { get; }
		}

		/// <summary>
		/// Holds the layout of one backup and throws ArgumentException when asked for any other
		/// date.
		/// </summary>
		private class LayoutProvider : Gen3HierarchySummaryNode.IBackupLayoutProvider
		{
			private readonly BackupLayout backupLayout;
			public LayoutProvider(BackupLayout layout)
			{
				this.backupLayout = layout;
			}

			public BackupLayout GetBackupLayout(DateTime backupDate)
			{
				if (!backupLayout.BackupDate.Equals(backupDate))
					throw new System.ArgumentException("Layout date does not match", nameof(backupDate));
				return backupLayout;
			}

			public byte[] GetKeyFromBackupLayout(DateTime backupDate)
			{
				return GetBackupLayout(backupDate).KeyTable.Key;
			}
		}

		/// <summary>
		/// Caches one open index stream per mount point. A mount point's dictionary value starts as
		/// a plain placeholder object used as a lock and is swapped for the opened stream. Later
		/// calls then share and rewind that same stream.
		/// </summary>
		internal class BackupIndexStreamProvider : Gen3HierarchySummaryNode.IIndexStreamProvider, IDisposable
		{
			public Gen3HierarchySummaryNode.IBackupLayoutProvider BackupLayoutProvider { get; }
			private readonly ConcurrentDictionary<string, object> indexFiles = new ConcurrentDictionary<string, object>();

			private readonly string backupsDir;

			public BackupIndexStreamProvider(Gen3HierarchySummaryNode.IBackupLayoutProvider backupLayoutProvider, string backupsDir)
			{
				this.backupsDir = backupsDir;
				BackupLayoutProvider = backupLayoutProvider;
			}

			public Stream GetBackupIndexStream(Gen3HierarchySummaryNode.IBackupSummaryInfo backupInfo, string mountPoint)
			{
				logger.Trace("GetBackupIndexStream...");
				// GetOrAdd leaves one placeholder per mount point, so callers asking for the same
				// mount point contend on the same object.
				var currentObject = indexFiles.GetOrAdd(mountPoint, s => new object());
				return GetBackupIndexStream(backupInfo, mountPoint, currentObject);
			}

			public IEnumerable<IndexMetaEntry> GetEntriesFromClientStreamByOffSetRecursive(Stream stream, BackupLayout layout, string mountPoint, long nodeListingStartOffset, bool needPathData, bool needExtraData)
			{
				return Index.GetEntriesFromClientStreamByOffSetRecursive(stream, layout, mountPoint, nodeListingStartOffset, needPathData, needExtraData);
			}

			public IEnumerable<IndexMetaEntry> GetEntriesFromClientStream(Stream stream, BackupLayout layout, string mountPoint, bool needPathData, bool needExtraData)
			{
				return Index.GetEntriesFromClientStream(
					stream, 
					layout, 
					mountPoint,
					null,
					true,
					needPathData,
					needExtraData,
					null,
					false
				);
			}

			private Stream GetBackupIndexStream(Gen3HierarchySummaryNode.IBackupSummaryInfo backupInfo, string mountPoint, object lockObject)
			{
				// A cached stream is rewound under its own lock and returned, so every caller gets
				// the same stream instance starting at position 0.
				if (lockObject is Stream stream)
				{
					lock (stream)
					{
						stream.Position = 0L;
					}

					return stream;
				}

				lock (lockObject)
				{
					var currentStream = indexFiles[mountPoint];
					// Inside the placeholder's lock the current value is read again. If another
					// caller already replaced the placeholder, the call recurses on that value;
					// otherwise it opens the file itself.
					return currentStream != lockObject ? this.GetBackupIndexStream(backupInfo, mountPoint, currentStream) : this.GetDownloadedBackupIndexStream(backupInfo, mountPoint, lockObject);
				}
			}

			private Stream GetDownloadedBackupIndexStream(Gen3HierarchySummaryNode.IBackupSummaryInfo backupInfo, string mountPoint, object lockedObject)
			{
				logger.Debug("Get index {0} for backup {1}", (object)mountPoint, (object)backupInfo);
				// The file path is the mount point name plus .index inside the folder passed to
				// the constructor.
				var filePath = Formatting.CombinePaths(backupsDir, mountPoint + ".index");
				var layout = this.BackupLayoutProvider.GetBackupLayout(backupInfo.Date);
				if (!FileSystem.FileExists(filePath))
				{
					throw new FileNotFoundException(Formatting.FormatWith("Could not load backup index from {0}", filePath));
				}

				logger.Trace("GetStreamForClientFile... with {0}", filePath);
				return this.UpdateIndexFiles(mountPoint, Index.GetStreamForClientFile(filePath, layout.KeyTable.Key), lockedObject);
			}

			private Stream UpdateIndexFiles(string mountPoint, Stream indexStream, object oldObject)
			{
				// Compare-and-swap: the stream is stored only if the placeholder is still the
				// current value.
				if (this.indexFiles.TryUpdate(mountPoint, indexStream, oldObject))
					return indexStream;

				//if update fails, try to get the latest value
				var newestObject = indexFiles[mountPoint];
				if (newestObject is Stream stream)
					return stream;

				//otherwise retry using the new old object
				return this.UpdateIndexFiles(mountPoint, indexStream, newestObject);
			}

			public void Dispose()
			{
				// Only real streams are disposed, and placeholders that were never replaced are
				// skipped.
				foreach (var stream in this.indexFiles.Values.OfType<Stream>()) stream.Dispose();
			}
		}
	}
}
