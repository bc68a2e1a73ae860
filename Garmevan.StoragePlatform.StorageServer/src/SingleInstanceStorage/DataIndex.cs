using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using Garmevan.StoragePlatform.Indexing;
using Index = Garmevan.StoragePlatform.Indexing.Index;
using Garmevan.StoragePlatform.StorageServer.Exceptions;
using Garmevan.StoragePlatform.StorageServer.Properties;
using NLog;
using Renvinex.StoragePlatform.Indexing;
using Renvinex.Utilities;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.Settings;
using Renvinex.Utilities.Streams;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Strings;
using Renvinex.Utilities.Streams.Advanced;

namespace Garmevan.StoragePlatform.StorageServer.SingleInstanceStorage
{
	public sealed class DataIndex : IDisposable
	{
		private const int MAX_ADD_LIST_LENGTH = 32768;
		private const int ENTRY_IO_FIXED_SIZE_GEN1 = 1 + 4 + 4 + 8 + 8; // attributes, count, CRC, size and volume ID
		private const int ENTRY_IO_FIXED_SIZE_GEN3 = 1 + 4 + 4 + 4 + 8 + 8; // attributes, count, pending count, CRC, size and volume ID

		private const int INDEX_VERSION_FIRST = 1;
		private const int INDEX_VERSION_VOLUME_ID = 2;
		private const int INDEX_VERSION_TOTALS_IN_HEADER = 3;
		private const int INDEX_VERSION_TRACK_LOCAL_DEDUPE = 4;
		private const int INDEX_VERSION_COMPOUND_HASH = 5;

		public static readonly int MAX_INDEX_VERSION = AppDotConfig.GetAppSetting("LatestDataIndexVersion", INDEX_VERSION_COMPOUND_HASH);

		private static readonly Dictionary<string, WeakReference> cache = new Dictionary<string, WeakReference>(StringComparer.OrdinalIgnoreCase);
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();
		private readonly byte[] dataKey;

		private readonly Guid guid = Guid.NewGuid();
		private readonly object ioLock = new object();
		private readonly object legacyHashMapLock = new object();
		private readonly ReaderWriterLockSlim rwLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

		private bool canPersistDirtyFlag;
		private int criticalSectionCount;
		private InstanceEntry[] entries = new InstanceEntry[0];
		private int entriesCount;
		private InstanceEntry[] entriesToAdd = new InstanceEntry[MAX_ADD_LIST_LENGTH];
		private int entriesToAddCount;

		private bool isDirty;
		private Dictionary<Thumbprint, Thumbprint> legacyHashMap;
		private bool loaded;
		private int refCount;
		private int runningCountAll;
		private long runningOnDiskSizeDup;
		private long runningProtectedSizeAll;
		private bool savedDirty;
		private SmallFileContainer smallFileContainer;

		public DataIndex(string dataFolder, byte[] dataKey, bool canPersistDirtyFlag = false)
		{
			this.canPersistDirtyFlag = canPersistDirtyFlag;
			
			// A new DataIndex instance is treated as already loaded. Existing ones will override this.
			this.loaded = true;
			this.CanSaveToFile = true;
			DataFolder = dataFolder;
			// Keeps a private copy of the key, which Release zeroes and the factory methods refill
			// in place.
			this.dataKey = dataKey.Range();
			IndexVersion = INDEX_VERSION_VOLUME_ID;
			ValidateDataKey();
		}

		public byte IndexVersion { get; private set; }

		public bool IsDirty
		{
			get
			{
				return this.isDirty;
			}
			internal set
			{
				this.isDirty = value;
				this.PersistDirtyStatus();
			}
		}

		public bool WasLoadedDirty { get; private set; }

		public bool ReadOnly { get; set; }

		public bool ReadOnlySmallFileContainer { get; set; }

		public int Count
		{
			get
			{
				this.rwLock.EnterReadLock();
				try
				{
					return this.entriesCount + this.entriesToAddCount;
				}
				finally
				{
					this.rwLock.ExitReadLock();
				}
			}
		}

		public bool CanSaveToFile { get; set; }

		public string DataFolder { get; set; }

		public byte[] DataKey
		{
			get { return this.dataKey; }
		}

		public SmallFileContainer SmallFileContainer
		{
			get
			{
				// To avoid locking for every access, we implement the double lock check pattern.
				var smallFileContainer = this.smallFileContainer;
				if (smallFileContainer == null)
				{
					lock (this.ioLock)
					{
						smallFileContainer = this.smallFileContainer;
						if (smallFileContainer == null)
						{
							// The access mode is fixed when the container is first created; later
							// changes to ReadOnlySmallFileContainer do not affect it.
							var fileAccess = this.ReadOnlySmallFileContainer
								? FileAccess.Read
								: (FileAccess.Read | FileAccess.Write);
							this.smallFileContainer = new SmallFileContainer(this.DataFolder, fileAccess);
							smallFileContainer = this.smallFileContainer;
						}
					}
				}
				return smallFileContainer;
			}
		}

		public bool ReleaseImmediately { get; set; }

		public void Dispose()
		{
			try
			{
				this.Release();
			}
			catch (Exception e)
			{
				logger.Error(e, e.Message);
				// Errors on thread pool threads are rethrown; elsewhere they are only logged.
				if (Thread.CurrentThread.IsThreadPoolThread)
					throw;
			}
		}

		public override string ToString()
		{
			return string.Format("GUID: {0}, RefCount: {1}, DataFolder: {2}", this.guid, this.refCount,
				this.DataFolder ?? "<null>");
		}

		#region Factory

		/// <summary>
		///     Gets the data index for the specified account data folder.
		///     This methods loads the data index from disk if it is not already loaded.
		///     Finalizers should use 'GetCachedIndex' or else there would be a race condition between 'GetIndex' and 'Dispose'.
		/// </summary>
		/// <param name="accountDir">The account directory.</param>
		/// <returns></returns>
		public static DataIndex GetIndex(string accountDir, byte[] dataKey, IProgress onProgress = null)
		{
			return GetIndexInDataFolder(accountDir.CombinePath("Data"), dataKey, onProgress);
		}

		/// <summary>
		///     Gets the data index for the specified data folder.
		///     This methods loads the data index from disk if it is not already loaded.
		///     Finalizers should use 'GetCachedIndex' or else there would be a race condition between 'GetIndex' and 'Dispose'.
		/// </summary>
		/// <param name="dataFolder">The data folder path.</param>
		/// <returns></returns>
		public static DataIndex GetIndexInDataFolder(string dataFolder, byte[] dataKey, IProgress onProgress = null)
		{
			logger.Trace("Retrieving DataIndex for data folder {0}", dataFolder);

			DataIndex dataIndex = null;
			lock (cache)
			{
				WeakReference weakRefToDataIndex;
				if (cache.TryGetValue(dataFolder, out weakRefToDataIndex))
					if (weakRefToDataIndex != null)
						dataIndex = weakRefToDataIndex.Target as DataIndex;

				if (dataIndex == null)
				{
					dataIndex = new DataIndex(dataFolder, dataKey, true)
					{
						loaded = false
					};
					// The cache holds weak references, so an index nobody refers to can be
					// collected; refCount counts holders, not keeping it alive.
					cache[dataFolder] = new WeakReference(dataIndex);
				}
				else if (dataIndex.refCount <= 0)
				{
					// A released instance still in the cache takes the caller's key, because
					// Release zeroed its copy.
					Buffer.BlockCopy(dataKey, 0, dataIndex.dataKey, 0, dataKey.Length);
					dataIndex.refCount = 0;
				}

				dataIndex.AddRef();
			}
			try
			{
				// Loading runs outside the cache lock, under ioLock, so other folders are not
				// blocked; on failure the reference just taken is dropped and the index is
				// released at once.
				dataIndex.EnsureLoaded(onProgress);
			}
			catch
			{
				dataIndex.ReleaseImmediately = true;
				dataIndex.Dispose();
				throw;
			}
			logger.Debug("DataIndex.GetIndex result: {0} with {1} entries", dataIndex, dataIndex.Count);
			return dataIndex;
		}

		/// <summary>
		///     Gets the data index for the specified account data folder if it is cached, else null. Does not reset the key in
		///     use by the cached instance.
		///     This method does not ensure that the cache instance has actually loaded data from disk.
		///     Use 'GetIndex' if the data is critical.
		/// </summary>
		/// <param name="accountDir">The account directory.</param>
		/// <returns></returns>
		public static DataIndex GetCachedIndex(string accountDir, byte[] dataKey)
		{
			var dataFolder = accountDir.CombinePath("Data");

			DataIndex dataIndex = null;
			lock (cache)
			{
				WeakReference weakRefToDataIndex;
				if (cache.TryGetValue(dataFolder, out weakRefToDataIndex))
					if (weakRefToDataIndex != null)
					{
						dataIndex = weakRefToDataIndex.Target as DataIndex;
						if (dataIndex != null)
						{
							if (dataIndex.refCount == 0)
								Buffer.BlockCopy(dataKey, 0, dataIndex.dataKey, 0, dataKey.Length);
							dataIndex.AddRef();
						}
					}
			}
			if (logger.IsTraceEnabled)
			{
				if (dataIndex != null)
					logger.Trace("Data index cache hit: {0}", dataIndex);
				else logger.Trace("Data index cache miss for {0}", dataFolder);
			}
			return dataIndex;
		}

		private void EnsureLoaded(IProgress onProgress)
		{
			if (!this.loaded)
			{
				lock (this.ioLock)
				{
					if (!this.loaded)
						LoadFromFile(onProgress);
				}
			}
		}

		public static void DiscardIndex(string accountDir)
		{
			var dataFolder = accountDir.CombinePath("Data");
			bool removed;
			lock (cache)
				removed = cache.Remove(dataFolder);
			logger.Trace(removed ? "Discarded data index for {0}" : "Tried to discard uncached data index for {0}", accountDir);
		}

		/// <summary>
		///     Sets the index read only flag in the data index object for the specified account.
		/// </summary>
		/// <param name="accountDir">The account directory.</param>
		/// <param name="readOnly">The new read-only flag value.</param>
		/// <returns>True if there was an object to set the flag in; otherwise false.</returns>
		public static bool SetIndexReadOnly(string accountDir, bool readOnly)
		{
			string dataFolder = accountDir.CombinePath("Data");

			bool containsKey;
			lock (cache)
			{
				DataIndex dataIndex = null;
				WeakReference weakRefToDataIndex;
				containsKey = cache.TryGetValue(dataFolder, out weakRefToDataIndex)
				              && weakRefToDataIndex != null && (dataIndex = weakRefToDataIndex.Target as DataIndex) != null;
				if (containsKey)
					dataIndex.ReadOnly = readOnly;
			}
			return containsKey;
		}

		public static int FlushCache(bool logEntries = false)
		{
			logger.Info("Flush data index cache");
			var deadKeys = new List<string>();
			var count = 0;
			lock (cache)
			{
				foreach (var weakReference in cache)
				{
					var target = weakReference.Value.Target as DataIndex;
					if (target != null)
					{
						if (target.refCount <= 0)
							deadKeys.Add(weakReference.Key);
						else if (logEntries)
							logger.Info(string.Format("{0}: {1}", weakReference.Key, target.refCount));
					}
					else deadKeys.Add(weakReference.Key);
				}
				foreach (var deadKey in deadKeys)
					cache.Remove(deadKey);
				count = cache.Count;
			}

			logger.Info(string.Format("{0} entries were removed, DataIndex cache now has {1} entries",
				deadKeys.Count, count));

			return count;
		}

		public static bool ReplaceIndex(ref DataIndex dataIndex)
		{
			var dataFolder = dataIndex.DataFolder;
			if (dataFolder == null) throw new ArgumentNullException("dataFolder");
			logger.Trace("Replacing data index for folder {0} with {1}", dataFolder, dataIndex);

			bool containsKey;
			lock (cache)
			{
				// It is possible that there are other instances of this DataIndex.
				// Those must be updated too to keep the data indexes in sync, so we cannot just overwrite the one to replace.
				DataIndex oldDataIndex = null;
				WeakReference weakRefToDataIndex;
				containsKey = cache.TryGetValue(dataFolder, out weakRefToDataIndex)
				              && weakRefToDataIndex != null && (oldDataIndex = weakRefToDataIndex.Target as DataIndex) != null;
				if (containsKey)
				{
					// Swapping in the cached instance itself leaves it as is and adds no
					// reference.
					if (ReferenceEquals(oldDataIndex, dataIndex))
						return true;

					// The cached instance takes over all state and the small file container, so
					// existing holders see the new data; the given instance is left empty with no
					// folder and is then swapped for the cached one.
					oldDataIndex.rwLock.EnterWriteLock();
					try
					{
						oldDataIndex.ReadOnly = false;
						oldDataIndex.Clear();

						dataIndex.rwLock.EnterWriteLock();
						try
						{
							Buffer.BlockCopy(dataIndex.dataKey, 0, oldDataIndex.dataKey, 0, dataIndex.dataKey.Length);

							oldDataIndex.entries = dataIndex.entries;
							oldDataIndex.entriesCount = dataIndex.entriesCount;
							oldDataIndex.entriesToAdd = dataIndex.entriesToAdd;
							oldDataIndex.entriesToAddCount = dataIndex.entriesToAddCount;
							oldDataIndex.runningCountAll = dataIndex.runningCountAll;
							oldDataIndex.runningOnDiskSizeDup = dataIndex.runningOnDiskSizeDup;
							oldDataIndex.runningProtectedSizeAll = dataIndex.runningProtectedSizeAll;
							oldDataIndex.loaded = dataIndex.loaded;
							oldDataIndex.WasLoadedDirty = dataIndex.WasLoadedDirty;

							dataIndex.entries = new InstanceEntry[0];
							dataIndex.entriesCount = 0;
							dataIndex.entriesToAdd = new InstanceEntry[0];
							dataIndex.entriesToAddCount = 0;
							dataIndex.DataFolder = null;
							dataIndex.loaded = false;

							// Having bad entries is not so nice, so we take locks in the right order for once. :-)
							lock (dataIndex.ioLock)
							{
								lock (oldDataIndex.ioLock)
								{
									if (dataIndex.smallFileContainer != null)
									{
										oldDataIndex.smallFileContainer?.Dispose();
										oldDataIndex.smallFileContainer = dataIndex.smallFileContainer;
										dataIndex.smallFileContainer = null;
									}
								}
							}
						} finally { dataIndex.rwLock.ExitWriteLock(); }
					} finally { oldDataIndex.rwLock.ExitWriteLock(); }

					dataIndex = oldDataIndex; // Make it our return value
				}
				else
				{
					dataIndex.canPersistDirtyFlag = true;
					cache[dataFolder] = new WeakReference(dataIndex);
				}
				dataIndex.AddRef();
			}
			// Set outside the cache lock, since setting it can create the dirty marker file.
			dataIndex.IsDirty = true;
			return containsKey;
		}

		public static long GetEntryCount(string accountDir, byte[] dataKey)
		{
			var dataFolder = accountDir.CombinePath("Data");

			lock (cache)
				// Ok, so we have a cached instance of the index; no need to deserialize
				if (cache.TryGetValue(dataFolder, out WeakReference weakRefToDataIndex) && weakRefToDataIndex != null)
					if (weakRefToDataIndex.Target is DataIndex dataIndex)
						return dataIndex.Count;

			var path = Path.Combine(dataFolder, "DataIndex.dat");
			if (Storage.FileSystem.Exists(path))
			{
				using (var reader = Storage.ReadUncachedFile(path).DecryptWithAesCBC(dataKey))
				{
					// Only read the bits we care about
					var bytes = reader.ReadBytes(5);
					// Reads only the version byte and the 4-byte entry count from the header.
					if (bytes[0] > MAX_INDEX_VERSION)
						throw new InvalidDataException(Resources.Incorrect_data_index_version_x.FormatWith(bytes[0]));
					return ByteOrderConverter.ToInt32(bytes, 1);
				}
			}
			return 0;
		}

		/// <summary>
		/// Obtains Tuples of the file name hash and its corresponding data index entry for the data index entries
		/// </summary>
		/// <param name="entries">The collection of data index entries to get stats for</param>
		/// <param name="onProgress">Callback method to signal progress for each data index entry managed</param>
		/// <returns>IEnumerable of Tuples of the file name hash and its corresponding data index entry for the data index entries</returns>
		public static IEnumerable<KeyValuePair<byte[], InstanceEntry>> GetEntriesAndFileNameHash(
			IEnumerable<InstanceEntry> entries, Action<int> onProgress)
		{
			var index = 0;
			foreach (var entry in entries)
			{
				onProgress?.Invoke(index++);
				var fileHash = entry.Thumbprint.GetHashForFileName();
				yield return new KeyValuePair<byte[], InstanceEntry>(fileHash,  entry);
			}
		}

		/// <summary>
		/// Obtains a list of Tuples of the file name hash and its corresponding data index entry for the data index entries
		/// Entries are sorted by their file hash using <see cref="ByteArrayComparer"/>
		/// </summary>
		/// <param name="entries">The collection of data index entries to get stats for</param>
		/// <param name="onProgress">Callback method to signal progress for each data index entry managed</param>
		/// <returns>List of Tuples of the file name hash and its corresponding data index entry for the data index entries</returns>
		public static List<KeyValuePair<byte[], InstanceEntry>> GetEntriesSortedByFileNameHash(List<InstanceEntry> entries,
			Action<int> onProgress)
		{
			var list = new List<KeyValuePair<byte[], InstanceEntry>>(entries.Count);
			list.AddRange(GetEntriesAndFileNameHash(entries, onProgress));
			list.Sort((p1, p2) => p1.Key.CompareTo(p2.Key));
			return list;
		}

		/// <summary>
		/// Obtains a list of file name hash for the data index entries
		/// </summary>
		/// <param name="entries">The collection of data index entries to get stats for</param>
		/// <param name="onProgress">Callback method to signal progress for each data index entry managed</param>
		/// <returns>List of file name hashes for the data index entries</returns>
		public static IEnumerable<byte[]> GetFileNameHashes(IEnumerable<InstanceEntry> entries, Action<int> onProgress)
		{
			var index = 0;
			foreach (var entry in entries)
			{
				onProgress?.Invoke(index++);
				yield return entry.Thumbprint.GetHashForFileName();
			}
		}

		/// <summary>
		/// Obtains a sorted list of file name hash for the data index entries
		/// Entries are sorted by their file hash using <see cref="ByteArrayComparer"/>
		/// </summary>
		/// <param name="entries">The collection of data index entries to get stats for</param>
		/// <param name="onProgress">Callback method to signal progress for each data index entry managed</param>
		/// <returns>List of file name hashes for the data index entries</returns>
		public static List<byte[]> GetSortedFileNameHashes(List<InstanceEntry> entries, Action<int> onProgress)
		{
			var list = new List<byte[]>(entries.Count);
			list.AddRange(GetFileNameHashes(entries, onProgress));
			list.Sort(ByteArrayComparer.Instance);
			return list;
		}

		public static void SortEntriesByFileName(List<InstanceEntry> entries)
		{
			if (entries == null) throw new ArgumentNullException("entries");
			entries.Sort(new InstanceEntryFileNameComparer());
		}

		public static void SortEntriesByPrePatch(List<InstanceEntry> entries)
		{
			if (entries == null) throw new ArgumentNullException("entries");
			entries.Sort(new InstanceEntryPrePatchComparer());
		}

		#endregion // Factory


		#region Reference Counting

		internal void AddRef()
		{
			refCount++;
			logger.Trace("Reference added to DataIndex: {0}", this);
		}

		private void Release()
		{
			var dataFolder = DataFolder;
			if (dataFolder == null)
			{
				logger.Trace("Released DataIndex {0} but Datafolder is null.", this.guid);
				return;
			}

			bool dead;
			lock (cache)
			{
				// refCount is only changed under the cache lock, which keeps it in step with
				// lookups from the factory methods.
				refCount--;
				dead = refCount <= 0;
			}
			if (!dead) return;

			// Close the small file container reference when the last data index is released
			// The small file container is reference counted as well; but the the instances for
			// each data index will use this same small file container object, so any references
			// will ensure the container is still open.
			var releaseNow = ReleaseImmediately || !SSGlobals.Settings.CacheDataIndexes;

			lock (ioLock)
			{
				// Saves before the container is closed, since saving flushes it.
				SaveToFileIfDirty();
				this.CloseSmallFileContainer();

				lock (cache)
					if (this.dataKey != null && refCount <= 0) // Wipe out the data key
					{
						this.dataKey.FillWithZeroes();

						if (releaseNow)
							cache.Remove(dataFolder);
					}

				if (releaseNow)
					Clear();
			}
		}
		

		internal void CloseSmallFileContainer()
		{
			if (this.smallFileContainer == null)
			{
				return;
			}

			try
			{
				this.smallFileContainer.Dispose();
			}
			catch (Exception e)
			{
				logger.Error(e, string.Format(Resources.Exception_while_disposing_data_index_e, e.Message));
			}
			this.smallFileContainer = null;
		}

		private void Clear()
		{
			logger.Trace("Clearing data index {0}", this);
			lock (this.ioLock)
			{
				this.ClearEntries();
				this.loaded = false;
			}
		}

		private void ClearEntries()
		{
			Array.Clear(this.entries, 0, this.entriesCount);
			this.entriesCount = 0;

			Array.Clear(this.entriesToAdd, 0, this.entriesToAddCount);
			this.entriesToAddCount = 0;
		}

		#endregion // Reference Counting

		#region Legacy Hashes

		public static Dictionary<Thumbprint, Thumbprint> LoadLegacyHashMap(
			string dataFolder, byte[] dataKey, IProgress onProgress = null)
		{
			logger.Trace("DataIndex: LoadLegacyHashMap");
			var dataIndex = new DataIndex(dataFolder, dataKey);
			return dataIndex.LoadLegacyHashMap(onProgress);
		}

		public Dictionary<Thumbprint, Thumbprint> LoadLegacyHashMap(IProgress onProgress = null)
		{
			lock (this.legacyHashMapLock)
			{
				if (this.legacyHashMap == null)
					this.LoadLegacyHashMapWithinLock(onProgress);
			}
			return this.legacyHashMap;
		}

		private void LoadLegacyHashMapWithinLock(IProgress onProgress = null)
		{
			if (this.DataFolder == null)
				return;

			var path = Formatting.CombinePath(this.DataFolder, "HashMap.dat");
			Dictionary<Thumbprint, Thumbprint> hashMap = null;

			// Try loading the existing hash map or build a new one
			if (Storage.FileSystem.Exists(path))
			{
				logger.Debug("Loading legacy hash map from {0}", path);
				try
				{
					string progressMessage = null;
					using (Stream stream = Storage.ReadFile(path, FileShare.ReadWrite)
						.DecryptWithAesCBC(this.DataKey).Buffer())
					{
						var version = stream.ReadUInt8();
						if (version != 1)
							throw new InvalidDataException(string.Format(Resources.Invalid_hash_map_version_x, version));

						var count = stream.ReadInt32();
						if (onProgress != null)
						{
							progressMessage = onProgress.ProgressMessage;
							onProgress.ProgressMessage = Resources.Loading_legacy_hashes;
							onProgress.StartProgress(count, true, "hashe");
						}
						// The map compares thumbprints with Thumbprint.Comparer; mappings whose
						// old thumbprint is already present are skipped.
						hashMap = new Dictionary<Thumbprint, Thumbprint>(count, Thumbprint.Comparer);
						for (var i = 0; i < count; i++)
						{
							onProgress?.AdvancePositionThreadSafe(1);

							this.AddToHashMap(
								hashMap,
								Thumbprint.LoadFromStream(stream),
								Thumbprint.LoadFromStream(stream));
						}
					}
					if (onProgress != null)
					{
						onProgress.StopProgress();
						onProgress.ProgressMessage = progressMessage;
					}
				}
				catch (Exception e)
				{
					logger.Debug(e, e.Message);
					// A corrupt or unreadable map file is rebuilt from rollups, which also saves
					// it.
					this.LoadLegacyHashMapFromRollUps(ref hashMap);
				}
			}
			else
			{
				this.LoadLegacyHashMapFromRollUps(ref hashMap);
				this.SaveLegacyHashMapWithinLock(hashMap, path);
			}

			this.legacyHashMap = hashMap;
			logger.Debug("Loaded {0:N0} entries into legacy hash map", hashMap.Count);
		}

		public void SaveLegacyHashMap()
		{
			lock (this.legacyHashMapLock)
				this.SaveLegacyHashMapWithinLock();
		}

		private void SaveLegacyHashMapWithinLock()
		{
			if (this.legacyHashMap != null && this.DataFolder != null)
				this.SaveLegacyHashMapWithinLock(this.legacyHashMap, Formatting.CombinePath(this.DataFolder, "HashMap.dat"));
		}

		private void SaveLegacyHashMapWithinLock(
			IDictionary<Thumbprint, Thumbprint> hashMap, string path)
		{
			using (Stream stream = Storage.CreateFile(path).EncryptWithAesCBC(this.DataKey).Buffer())
			{
				stream.WriteByte(1); // Version

				stream.WriteInt32(hashMap.Count);

				foreach (var entry in hashMap)
				{
					entry.Key.SaveToStream(stream);
					entry.Value.SaveToStream(stream);
				}
			}
		}

		private void LoadLegacyHashMapFromRollUps(ref Dictionary<Thumbprint, Thumbprint> hashMap)
		{
			if (hashMap == null)
				hashMap = new Dictionary<Thumbprint, Thumbprint>(Thumbprint.Comparer);

			var rollupsFolder = Path.GetDirectoryName(this.DataFolder).CombinePath("Backups");
			var rollupBackups = BackupInfo.GetBackups(rollupsFolder, includeRollups: true).Where(backup => backup.IsRollup);
			foreach (var rollup in rollupBackups)
			{
				logger.Debug("Loading legacy hash map from backup {0}", rollup);
				var rollupEntries = Index.GetEntriesFromClientIndex(rollupsFolder.CombinePath(rollup.FileName),
					this.dataKey, true, false, false, false);
				foreach (var rollupEntry in rollupEntries)
				{
					var fileEntry = rollupEntry.Entry as LogicalFileEntry;
					var legacyDataHash = fileEntry?.LegacyDataHash;
					if (legacyDataHash != null)
						this.AddToHashMap(
							hashMap,
							new Thumbprint(legacyDataHash, fileEntry.Size), fileEntry.Thumbprint);
				}
			}
			this.SaveLegacyHashMapWithinLock();
		}

		/// <summary>
		///     Adds a mapping from an old SHA1 + MD5 combined hash to the new SHA512 hash, provided the old hash is not already
		///     present.
		/// </summary>
		/// <param name="hashMap">The hash map to add the mapping to.</param>
		/// <param name="oldThumbprint">The legacy thumbprint.</param>
		/// <param name="newThumbprint">The actual thumbprint.</param>
		/// <returns>True if the mapping was added; else false since one already existed.</returns>
		private bool AddToHashMap(IDictionary<Thumbprint, Thumbprint> hashMap, Thumbprint oldThumbprint, Thumbprint newThumbprint)
		{
			// The first mapping for a legacy thumbprint wins; later ones are ignored.
			if (hashMap.ContainsKey(oldThumbprint)) return false; // Avoid duplicate entries

			// There may be a small chance potential data corruption may result from this are:
			// If an existing data entry's storage on disk is a legacy format but the actual hash value recorded in the data index
			// isn't there might be problems accessing/decrypting the file using the file on disk.
			this.rwLock.EnterReadLock();
			try
			{
				// Stored keys and values use the thumbprint instances held by the index entries
				// when those exist.
				var oldEntry = TryFindEntry(this.entries, this.entriesCount, (byte[]) oldThumbprint)
								?? TryFindEntry(this.entriesToAdd, this.entriesToAddCount, (byte[]) oldThumbprint);
				if (oldEntry != null)
					oldThumbprint = oldEntry.Thumbprint; // Might be null. However, we only change it if the K, V pair is added.

				var newEntry = TryFindEntry(this.entries, this.entriesCount, (byte[]) newThumbprint)
								?? TryFindEntry(this.entriesToAdd, this.entriesToAddCount, (byte[]) newThumbprint);
				if (newEntry != null)
					newThumbprint = newEntry.Thumbprint;

				// At this point avoiding a self-referencing entry may be more important than the data index entries'
				// thumbprints matching the actual values. Due to the scarcity of this scenario, we don't check it for now.
			}
			finally
			{
				this.rwLock.ExitReadLock();
			}

			hashMap[oldThumbprint] = newThumbprint;
			return true;
		}

		/// <summary>
		///     DEPRECATED: Ever since the hash length of SSM 8.2.0, it is possible to add directly by changing the thumbprint
		///     value of the respective data instance entry (since the file name now contains legacy hashes).
		/// </summary>
		internal void AddToLegacyHashMap(IEnumerable<LogicalFileEntry> fileEntries)
		{
			lock (this.legacyHashMapLock)
			{
				if (this.legacyHashMap == null)
					this.LoadLegacyHashMapWithinLock();

				var newHashMaps = from entry in fileEntries
										 select new { entry, legacyDataHash = entry.LegacyDataHash }
											 into a
											 where a.legacyDataHash != null
											 where
												 this.AddToHashMap(this.legacyHashMap,
													 new Thumbprint(a.legacyDataHash, a.entry.Size),
													 a.entry.Thumbprint)
											 select a.entry;
				// The query runs lazily; Count() is what makes the mappings get added.
				var changeCount = newHashMaps.Count();
				if (changeCount > 0)
					this.SaveLegacyHashMapWithinLock();
			}
		}

		internal bool AddToLegacyHashMap(Thumbprint legacyThumbprint, Thumbprint thumbprint)
		{
			lock (this.legacyHashMapLock)
			{
				if (this.legacyHashMap == null)
					this.LoadLegacyHashMapWithinLock();

				return this.AddToHashMap(this.legacyHashMap, legacyThumbprint, thumbprint);
			}
		}

		/// <summary>
		///     If the specified thumbprint is in the legacy format, tries to convert it:
		///     - From the hash data file name
		///     - Or, from a special roll-up file containing the original hash record.
		///     If the thumbprint is not in the legacy format, the original thumbprint is returned immediately.
		/// </summary>
		/// <param name="thumbprint">The legacy thumbprint to convert</param>
		/// <returns>The converted thumbprint</returns>
		internal Thumbprint GetThumbprintFromLegacyThumbprint(Thumbprint thumbprint)
		{
			if (thumbprint.IsLegacyFormat)
			{
				if (this.legacyHashMap == null)
					this.LoadLegacyHashMap();
				if (this.legacyHashMap != null)
					lock (this.legacyHashMapLock)
					{
						Thumbprint value;
						if (this.legacyHashMap.TryGetValue(thumbprint, out value))
							return value;
					}
			}
			return thumbprint;
		}

		public Thumbprint GetRealThumbprint(Thumbprint thumbprint)
		{
			if (thumbprint.IsLegacyFormat)
			{
				var entry = this.GetEntry(thumbprint);
				if (entry != null)
					return entry.Thumbprint;
				throw new InvalidOperationException(string.Format(Resources.Entry_is_not_present_in_data_index_x,
					thumbprint.GetFileNameOrDefault()));
			}
			return thumbprint;
		}

		#endregion // Legacy Hashes


		#region Load / Save

		/// <summary>
		///     Populates this DataIndex object with data from file on disk.
		/// </summary>
		private void LoadFromFile(IProgress onProgress = null)
		{
			if (this.DataFolder != null)
			{
				var dataIndexPath = Path.Combine(this.DataFolder, "DataIndex.dat");
				try
				{
					this.LoadFromFile(dataIndexPath, onProgress);
				}
				catch (InvalidDataException ide)
				{
					logger.Debug(ide, ide.Message);
					Storage.DeleteFile(dataIndexPath, true);
					throw;
				}
			}
		}

		public void LoadFromFile(string path, IProgress onProgress = null)
		{
			if (!Storage.FileSystem.Exists(path))
			{
				logger.Trace("Unable to load data index {0} from missing {1}", guid, path);
				loaded = true;
				return;
			}

			logger.Trace("Loading data index {0} from {1}", guid, path);
			lock (this.ioLock)
			{
				var fileStream = Storage.ReadUncachedFile(path);
				using (var stream = fileStream.DecryptWithAesCBC(this.DataKey).Buffer())
					this.LoadFromStream(stream, onProgress);
				this.loaded = true;
			}
			logger.Trace("Loaded data index {0} from {1} and got {2} entries", guid, path, this.Count);
		}

		public static void ReadHeaderFromFile(string path, byte[] dataKey,
			out byte indexVersion, out int count, out int countAll, out int countDup, out int countMissing,
			out long protectedSize, out long protectedSizeAll, out long protectedSizeDup, out long protectedSizeMissing,
			out long onDiskSize, out long onDiskSizeDup, out long onDiskSizeMissing)
		{
			using (var stream = Storage.ReadUncachedFile(path).DecryptWithAesCBC(dataKey))
				ReadHeaderFromStream(stream, out indexVersion, out count, out countAll, out countDup, out countMissing,
					out protectedSize, out protectedSizeAll, out protectedSizeDup, out protectedSizeMissing,
					out onDiskSize, out onDiskSizeDup, out onDiskSizeMissing);
		}

		public static void ReadHeaderFromStream(Stream stream,
			out byte indexVersion, out int count, out int countAll, out int countDup, out int countMissing,
			out long protectedSize, out long protectedSizeAll, out long protectedSizeDup, out long protectedSizeMissing,
			out long onDiskSize, out long onDiskSizeDup, out long onDiskSizeMissing)
		{
			indexVersion = stream.ReadUInt8();
			if (indexVersion > MAX_INDEX_VERSION)
				throw new InvalidDataException(Resources.Incorrect_data_index_version_x.FormatWith(indexVersion));

			// One scratch buffer serves all header reads. Fields added by later versions read as
			// -1 in older files.
			var bytes = new byte[36];
			count = stream.ReadInt32(bytes);
			protectedSize = indexVersion >= INDEX_VERSION_TOTALS_IN_HEADER ? stream.ReadInt64(bytes) : -1;
			onDiskSize = indexVersion >= INDEX_VERSION_TOTALS_IN_HEADER ? stream.ReadInt64(bytes) : -1;
			countAll = indexVersion >= INDEX_VERSION_TRACK_LOCAL_DEDUPE ? stream.ReadInt32(bytes) : -1;
			protectedSizeAll = indexVersion >= INDEX_VERSION_TRACK_LOCAL_DEDUPE ? stream.ReadInt64(bytes) : -1;
			// The duplicate totals are present from the totals-in-header version on.
			countDup = indexVersion >= INDEX_VERSION_TOTALS_IN_HEADER ? stream.ReadInt32(bytes) : -1;
			protectedSizeDup = indexVersion >= INDEX_VERSION_TOTALS_IN_HEADER ? stream.ReadInt64(bytes) : -1;
			onDiskSizeDup = indexVersion >= INDEX_VERSION_TOTALS_IN_HEADER ? stream.ReadInt64(bytes) : -1;
			countMissing = indexVersion >= INDEX_VERSION_TOTALS_IN_HEADER ? stream.ReadInt32(bytes) : -1;
			protectedSizeMissing = indexVersion >= INDEX_VERSION_TOTALS_IN_HEADER ? stream.ReadInt64(bytes) : -1;
			onDiskSizeMissing = indexVersion >= INDEX_VERSION_TOTALS_IN_HEADER ? stream.ReadInt64(bytes) : -1;
		}

		private void LoadFromStream(Stream stream, IProgress onProgress = null)
		{
			this.ValidateDataKey();
			this.rwLock.EnterWriteLock();
			try
			{
				this.WasLoadedDirty = this.GetDirtyStatus();
				logger.Trace("Loaded data index with dirty = {0}", this.WasLoadedDirty);
				this.ClearEntries();

				byte indexVersion;
				int count, countAll, countDup, countMissing;
				long protectedSize, protectedSizeAll, protectedSizeDup, protectedSizeMissing;
				long onDiskSize, onDiskSizeDup, onDiskSizeMissing;
				ReadHeaderFromStream(stream, out indexVersion, out count, out countAll, out countDup, out countMissing,
					out protectedSize, out protectedSizeAll, out protectedSizeDup, out protectedSizeMissing,
					out onDiskSize, out onDiskSizeDup, out onDiskSizeMissing);

				this.runningCountAll = countAll;
				this.runningProtectedSizeAll = protectedSizeAll;
				this.runningOnDiskSizeDup = onDiskSizeDup;
				IndexVersion = indexVersion;
				Array.Resize(ref this.entries, count);

				if (onProgress != null)
				{
					onProgress.ProgressMessage = Resources.Loading_data_index;
					onProgress.StartProgress(count, true, Resources.item);
				}

				var patchCount = 0;
				var buffer = new byte[ENTRY_IO_FIXED_SIZE_GEN3];
				var sw = Stopwatch.StartNew();
				var progressPosition = 0;
				InstanceEntry lastEntry = null;
				var needsSort = false;
				for (var i = 0; i < count; ++i)
				{
					var entry = ReadEntryFromStream(stream, buffer, indexVersion);
					if (entry.IsPatch)
						++patchCount;
					this.entries[this.entriesCount++] = entry;

					// Check for incorrectly sorted or duplicate entries in the index
					if (!needsSort)
					{
						if (lastEntry != null && lastEntry.CompareTo(entry) >= 0)
							needsSort = true;
						else lastEntry = entry;
					}

					// Update the progress meter once per 100 entries or at least every half second
					if (onProgress != null && (i % 100) == 0 && sw.ElapsedMilliseconds >= 500)
					{
						// Progress is reported as a delta since the last report, at most every 500
						// ms.
						sw.Restart();
						// Use relative position updates in case this.entriesCount is not the data index Count
						// nor a valid/even measurement of loading the data instance entries. Assumedly
						// the entries are read at an practically even pace..
						onProgress.AdvancePositionThreadSafe(i - progressPosition);
						progressPosition = i;
					}
				}
				if (needsSort)
					Array.Sort(this.entries, this.entries[0]);

				if (patchCount > 0)
				{
					if (onProgress != null)
					{
						onProgress.ProgressMessage = Resources.Optimising_data_index_memory_usage;
						onProgress.StartProgress(patchCount, true, Resources.item);
					}

					progressPosition = 0;
					for (var i = 0; i < this.entriesCount; ++i)
					{
						var entry = this.entries[i];
						if (!entry.IsPatch)
							continue;

						if (onProgress != null && sw.ElapsedMilliseconds >= 500)
						{
							sw.Restart();
							onProgress.AdvancePositionThreadSafe(i - progressPosition);
							progressPosition = i;
						}

						// Look up the pre-patch thumbprint within this data index and swap it out
						var prePatchEntry = this.GetEntry(entry.PrePatchThumbprint);
						if (prePatchEntry == null)
						{
							var error = string.Format(
								Resources.Invalid_data_index_entry_x_pre_patch_entry_y_is_not_present_in_data_index,
								entry.Thumbprint.ToShortString(true), entry.PrePatchThumbprint.ToShortString(true));
							throw new InvalidDataException(error);
						}

						// Comparing and using reference to existing pre-patch thumbprint instance to conserve memory.
						entry.PrePatchThumbprint = prePatchEntry.Thumbprint;
					}
				}

				logger.Trace("Loaded {0:N0} data index entries, of which {1:N0} are patches", count, patchCount);
			}
			finally
			{
				onProgress?.StopProgress();
				rwLock.ExitWriteLock();
			}
		}

		private static InstanceEntry ReadEntryFromStream(Stream stream, byte[] scratchBuffer, byte indexVersion)
		{
			InstanceEntryAttributes attributes;
			int referenceCount;
			var pendingReferenceCount = 0;
			uint localCrc;
			long localSize;
			var volumeId = 0L;

			switch (indexVersion)
			{
				case INDEX_VERSION_FIRST:
					// Version 1 entries have no volume ID: 17 bytes in place of
					// ENTRY_IO_FIXED_SIZE_GEN1's 25.
					stream.ReadBuffer(scratchBuffer, 0, 1 + 4 + 4 + 8);
					attributes = (InstanceEntryAttributes) scratchBuffer[0];
					referenceCount = ByteOrderConverter.ToInt32(scratchBuffer, 1);
					localCrc = ByteOrderConverter.ToUInt32(scratchBuffer, 5);
					localSize = ByteOrderConverter.ToInt64(scratchBuffer, 9);
					break;
				case INDEX_VERSION_VOLUME_ID:
				case INDEX_VERSION_TOTALS_IN_HEADER:
				case INDEX_VERSION_TRACK_LOCAL_DEDUPE:
					stream.ReadBuffer(scratchBuffer, 0, ENTRY_IO_FIXED_SIZE_GEN1);
					attributes = (InstanceEntryAttributes) scratchBuffer[0];
					referenceCount = ByteOrderConverter.ToInt32(scratchBuffer, 1);
					localCrc = ByteOrderConverter.ToUInt32(scratchBuffer, 5);
					localSize = ByteOrderConverter.ToInt64(scratchBuffer, 9);
					volumeId = ByteOrderConverter.ToInt64(scratchBuffer, 17);
					break;
				case INDEX_VERSION_COMPOUND_HASH:
					stream.ReadBuffer(scratchBuffer, 0, ENTRY_IO_FIXED_SIZE_GEN3);
					attributes = (InstanceEntryAttributes) scratchBuffer[0];
					referenceCount = ByteOrderConverter.ToInt32(scratchBuffer, 1);
					pendingReferenceCount = ByteOrderConverter.ToInt32(scratchBuffer, 5);
					localCrc = ByteOrderConverter.ToUInt32(scratchBuffer, 9);
					localSize = ByteOrderConverter.ToInt64(scratchBuffer, 13);
					volumeId = ByteOrderConverter.ToInt64(scratchBuffer, 21);
					break;
				default:
					throw new InvalidDataException(Resources.Incorrect_data_index_version_x.FormatWith(indexVersion));
			}

			Thumbprint thumbprint;
			var prePatchThumbprint = Thumbprint.Empty;
			var isPatch = (attributes & InstanceEntryAttributes.IsPatch) != 0;
			if (indexVersion >= INDEX_VERSION_COMPOUND_HASH)
			{
				// Version 5 thumbprints are 41 bytes. Older ones are 24 bytes in the old format
				// and 40 otherwise, chosen by attribute flags.
				thumbprint = new Thumbprint(stream.ReadBytes(41));
				if (isPatch)
					prePatchThumbprint = new Thumbprint(stream.ReadBytes(41));
			}
			else
			{
				var count = (attributes & InstanceEntryAttributes.ThumbprintIsOldFormat) != 0
					? 24
					: 40;
				thumbprint = new Thumbprint(stream.ReadBytes(count));
				if (isPatch)
				{
					count = (attributes & InstanceEntryAttributes.PrePatchThumbprintIsOldFormat) != 0
						? 24
						: 40;
					prePatchThumbprint = new Thumbprint(stream.ReadBytes(count));
				}
			}
			var entry = new InstanceEntry(attributes, thumbprint, prePatchThumbprint,
				referenceCount, pendingReferenceCount, localSize, localCrc, volumeId);
			return entry;
		}

		internal void FixUnknownPrePatchSize(InstanceEntry entry)
		{
			if (!entry.IsPatch || !entry.PrePatchThumbprint.SizeIsUnknown)
				return;

			// Adds no reference; with an unknown size of -1 it only resolves the pre-patch entry
			// and keeps its size.
			this.AddReference(entry.PrePatchThumbprint, 0, -1, 0, Thumbprint.Empty, true, false, false);
		}

		#endregion // Load / Save


		#region Save Data Index to Disk

		public void EnterCriticalSection(bool deleteFromDisk = true)
		{
			var path = GetFilePath();
			logger.Trace("Entering critical section for {0}", path);
			Interlocked.Increment(ref this.criticalSectionCount);

			// The data index is replaced on disk only at the end of the critical section.
			// We delete it here if there is a risk of incomplete updates being applied.
			if (deleteFromDisk)
				lock (this.ioLock)
					Storage.DeleteFile(path);
		}

		public void LeaveCriticalSection(bool saveToDisk, IProgress onProgress = null)
		{
			if (logger.IsTraceEnabled)
				logger.Trace("Leaving critical section for {0}", GetFilePath());

			// The non-short-circuit & makes the decrement run even when saveToDisk is false.
			if (Interlocked.Decrement(ref this.criticalSectionCount) == 0 & saveToDisk)
				this.SaveToFile(onProgress);
		}

		public void LeaveCriticalSectionWithRollBack(bool reloadFromDisk, IProgress onProgress = null)
		{
			logger.Debug("Leaving critical section (with roll-back) for {0}", GetFilePath());
			// Rollback needs to be the only open section, or others would lose their state.
			if (Interlocked.Decrement(ref this.criticalSectionCount) != 0)
				throw new InvalidOperationException("Multiple critical sections are in effect; roll-back not possible");

			if (reloadFromDisk)
			{
				// We have to load the index instance from file to be sure that the various caches reflect the file on disk
				var newIndex = new DataIndex(this.DataFolder, this.dataKey, this.canPersistDirtyFlag);
				newIndex.LoadFromFile(onProgress);
				ReplaceIndex(ref newIndex);
			}
			else Clear();
		}

		public void SaveToFileIfDirty(IProgress onProgress = null)
		{
			lock (this.ioLock)
			{
				if (this.IsDirty)
					this.SaveToFile(onProgress);
			}
		}

		public void SaveToFile(IProgress onProgress = null)
		{
			if (this.DataFolder != null)
				this.SaveToFile(this.GetFilePath(), onProgress);
		}

		private string GetFilePath()
		{
			return Path.Combine(this.DataFolder, "DataIndex.dat");
		}

		private void SaveToFile(string path, IProgress onProgress = null)
		{
			// Saves are held back while any critical section is open; the last
			// LeaveCriticalSection with saveToDisk writes the file.
			if (criticalSectionCount > 0)
			{
				logger.Trace("Not saving data index {0} due to being within a critical section", guid);
				return;
			}

			if (!CanSaveToFile)
			{
				logger.Trace("Not saving data index {0} due to saving being disabled", guid);
				return;
			}

			logger.Trace("Saving data index {0} with {1} entries to {2}", guid, Count, path);
			lock (ioLock)
			{
				// An index cleared on release or rollback must not overwrite the file with an
				// empty list.
				if (!loaded)
				{
					logger.Trace("Cannot save data index that is not loaded anymore: {0}", this);
					return;
				}

				if (this.smallFileContainer != null)
				{
					logger.Trace("Flushing small file container stream for {0}", this);
					this.smallFileContainer.Flush();
				}

				// Save to a temporary file to guard against power outages
				var tmpPath = Path.ChangeExtension(path, ".new");
				try
				{
					this.ValidateDataKey();
					using (Stream stream = Storage.CreateFile(tmpPath).EncryptWithAesCBC(this.DataKey).Buffer())
						this.SaveToStream(stream, onProgress);

					Storage.MoveFile(tmpPath, path);
				}
				catch (Exception e)
				{
					logger.Error(e, e.Message);
					Storage.DeleteFile(tmpPath);
					throw;
				}
			}
			logger.Trace("Saved data index {0} with {1} entries to {2}", guid, Count, path);
		}

		private void SaveToStream(Stream stream, IProgress onProgress = null)
		{
			this.ValidateDataKey();
			this.rwLock.EnterUpgradeableReadLock();
			try
			{
				this.MergeEntries();

				logger.Trace("Calculating data index stats");
				var compound = false;
				int countDup = 0, countMissing = 0;
				long protectedSize = 0, protectedSizeDup = 0, protectedSizeMissing = 0;
				long onDiskSize = 0, onDiskSizeMissing = 0;
				for (var i = 0; i < this.entriesCount; i++)
				{
					var entry = this.entries[i];

					// compound only switches from false to true once; a single hash after a
					// compound one throws. Mixes that begin with single hashes pass this check.
					if (entry.Thumbprint.IsCompoundHash != compound)
					{
						if (compound)
							throw new InvalidOperationException("There must not be a mixture of single and compound hashes in the data index");
						compound = true;
					}

					if (entry.ReferenceCount == 0)
						continue;

					// Recalculate everything here, as there is the potential that the reference counts were only calculated
					// and cached in data after the data index was loaded, and everything is thus out of date.
					countDup += entry.ReferenceCount;
					var size = entry.Thumbprint.Size;
					protectedSize += size;
					protectedSizeDup += size * entry.ReferenceCount;
					// A patch's reference on its pre-patch entry is internal, so it is taken off
					// the duplicate totals.
					if (entry.IsPatch && !entry.PrePatchThumbprint.SizeIsUnknown)
					{
						protectedSizeDup -= entry.PrePatchThumbprint.Size;
						countDup--;
					}
					onDiskSize += entry.LocalSize;
					if (!entry.PresentOnDisk)
					{
						countMissing++;
						protectedSizeMissing += size;
						onDiskSizeMissing += entry.LocalSize;
					}
				}

				var bytes = new byte[ENTRY_IO_FIXED_SIZE_GEN3];

				// The version written is derived from the content: compound hashes force version
				// 5, and negative running totals mean they are untracked, so the version 3 layout
				// without those fields is written.
				if (compound)
					this.IndexVersion = INDEX_VERSION_COMPOUND_HASH;
				else if (this.runningProtectedSizeAll < 0) this.IndexVersion = INDEX_VERSION_TRACK_LOCAL_DEDUPE - 1;
				else this.IndexVersion = INDEX_VERSION_TRACK_LOCAL_DEDUPE;
				bytes[0] = this.IndexVersion;

				ByteOrderConverter.ToBytes(this.entriesCount, bytes, 1);
				stream.Write(bytes, 0, 1 + 4);

				stream.WriteInt64(protectedSize, bytes);
				stream.WriteInt64(onDiskSize, bytes);
				if (this.IndexVersion >= INDEX_VERSION_TRACK_LOCAL_DEDUPE)
				{
					stream.WriteInt32(this.runningCountAll, bytes);
					stream.WriteInt64(this.runningProtectedSizeAll, bytes);
				}
				stream.WriteInt32(countDup, bytes);
				stream.WriteInt64(protectedSizeDup, bytes);
				stream.WriteInt64(this.runningOnDiskSizeDup, bytes);
				stream.WriteInt32(countMissing, bytes);
				stream.WriteInt64(protectedSizeMissing, bytes);
				stream.WriteInt64(onDiskSizeMissing, bytes);

				if (onProgress != null)
				{
					onProgress.ProgressMessage = Resources.Saving_data_index;
					onProgress.StartProgress(this.entriesCount, true, Resources.item, false);
				}

				var sw = Stopwatch.StartNew();
				var progressIncrement = 0;
				var missingSizesFixedUp = 0;
				for (var i = 0; i < this.entriesCount; i++)
				{
					var entry = this.entries[i];

					if (onProgress != null)
					{
						progressIncrement++;
						if ((progressIncrement % 100) == 0 && sw.ElapsedMilliseconds >= 500)
						{
							onProgress.AdvancePositionThreadSafe(progressIncrement);
							progressIncrement = 0;
							sw.Restart();
						}
					}

					// Hash is an empty value if the entry is downgraded/stubbed
					if (entry.Thumbprint.Value == null)
						continue;

					entry.RefreshAttributes();

					if (this.IndexVersion >= INDEX_VERSION_COMPOUND_HASH)
					{
						bytes[0] = (byte) entry.Attributes;
						ByteOrderConverter.ToBytes(entry.ReferenceCount, bytes, 1);
						ByteOrderConverter.ToBytes(entry.PendingReferenceCount, bytes, 5);
						ByteOrderConverter.ToBytes(entry.LocalCrc, bytes, 9);
						ByteOrderConverter.ToBytes(entry.LocalSize, bytes, 13);
						ByteOrderConverter.ToBytes(entry.VolumeId, bytes, 21);
						stream.Write(bytes, 0, ENTRY_IO_FIXED_SIZE_GEN3);
					}
					else
					{
						bytes[0] = (byte) entry.Attributes;
						ByteOrderConverter.ToBytes(entry.ReferenceCount, bytes, 1);
						ByteOrderConverter.ToBytes(entry.LocalCrc, bytes, 5);
						ByteOrderConverter.ToBytes(entry.LocalSize, bytes, 9);
						ByteOrderConverter.ToBytes(entry.VolumeId, bytes, 17);
						stream.Write(bytes, 0, ENTRY_IO_FIXED_SIZE_GEN1);
					}

					entry.Thumbprint.SaveToStream(stream, false);
					if (entry.IsPatch)
					{
						if (entry.PrePatchThumbprint.SizeIsUnknown)
						{
							FixUnknownPrePatchSize(entry);
							missingSizesFixedUp++;
						}
						entry.PrePatchThumbprint.SaveToStream(stream, false);
					}
				}
				if (onProgress != null && progressIncrement > 0)
					onProgress.AdvancePositionThreadSafe(progressIncrement);

				if (missingSizesFixedUp > 0)
					logger.Debug("{0} data index entries with unknown sizes were updated", missingSizesFixedUp);

				this.IsDirty = false;
			}
			finally
			{
				if (onProgress != null)
					onProgress.StopProgress();
				try
				{
					this.rwLock.ExitUpgradeableReadLock();
				}
				catch (Exception)
				{
					// Ignored
				}
			}
		}

		private void ValidateDataKey()
		{
			CryptoUtils.ValidateKey(dataKey);
		}

		#endregion // Save Data Index to Disk


		#region Data Index Manipulation

		public void ReplaceEntries(InstanceEntry[] newEntries, int startIndex, int count,
			int countAll, long protectedSizeAll, long onDiskSizeDup)
		{
			this.rwLock.EnterWriteLock();
			try
			{
				this.ClearEntries();
				Array.Resize(ref this.entries, count);
				Array.Copy(newEntries, startIndex, this.entries, 0, count);
				this.entriesCount = count;
				this.runningCountAll = countAll;
				this.runningProtectedSizeAll = protectedSizeAll;
				this.runningOnDiskSizeDup = onDiskSizeDup;
				this.IndexVersion = this.runningProtectedSizeAll < 0 ? (byte) INDEX_VERSION_TOTALS_IN_HEADER : (byte) INDEX_VERSION_TRACK_LOCAL_DEDUPE;
				this.IsDirty = true;
			}
			finally
			{
				this.rwLock.ExitWriteLock();
			}
		}

		private void MergeEntries()
		{
			this.rwLock.EnterWriteLock();
			try
			{
				if (this.entriesToAddCount == 0)
					return;

				this.MergeEntriesWithinWriteLock();
			}
			finally
			{
				this.rwLock.ExitWriteLock();
			}
		}

		private void MergeEntriesWithinWriteLock()
		{
			logger.Trace("Merging {0} old and {1} new entries for {2}", this.entriesCount, this.entriesToAddCount, this);
			// Merges backwards from the ends of both sorted lists into the enlarged entries array,
			// so no old entry is overwritten before it has been moved; e.g. 3 old and 2 new
			// entries fill slots 4 down to 0.
			var i = this.entriesCount - 1;
			var j = this.entriesToAddCount - 1;
			this.entriesCount += entriesToAddCount;

			if (this.entries.Length < this.entriesCount) // Not enough space in the list of old entries
			{
				// Grows to at least room for two more full add lists, or doubles, capped near
				// int.MaxValue divided by the pointer size.
				var newLength = Math.Max(this.entriesCount + MAX_ADD_LIST_LENGTH * 2, this.entries.Length * 2);
				if (newLength > (int.MaxValue / IntPtr.Size))
					newLength = int.MaxValue / IntPtr.Size;
				Array.Resize(ref this.entries, newLength);
			}

			for (var k = this.entriesCount - 1; k >= 0; k--)
			{
				if (i < 0) // All old entries have been processed
				{
					Array.Copy(this.entriesToAdd, 0, this.entries, 0, k + 1);
					break;
				}
				if (j < 0) // All new entries have been processed
				{
					// Once the new entries are used up and k meets i, the remaining old entries
					// are already in place.
					if (k == i)
						break;
					this.entries[k] = this.entries[i];
					--i;
				}
				else
				{
					var smallerEntry = this.entries[i];
					var largerEntry = this.entriesToAdd[j];
					// Ties go to the new entry at the higher slot; callers keep thumbprints unique
					// across both lists, so ties should not occur.
					if (smallerEntry.Thumbprint.CompareTo(largerEntry.Thumbprint) > 0)
					{
						this.entries[k] = smallerEntry;
						--i;
					}
					else
					{
						this.entries[k] = largerEntry;
						--j;
					}
				}
			}
			Array.Clear(this.entriesToAdd, 0, this.entriesToAddCount);
			this.entriesToAddCount = 0;
		}

		/// <summary>
		/// OBSOLUTE: This is an old version of the method, here for reference
		/// </summary>
		private void MergeEntriesOld()
		{
			this.rwLock.EnterUpgradeableReadLock();
			try
			{
				var count = this.entriesToAddCount;
				if (count == 0)
					return;

				var oldCount = this.entriesCount;
				var mergedEntries = new InstanceEntry[oldCount + count];
				var entryToAdd = this.entriesToAdd[0];
				var entryToAddIndex = 0;
				var index = 0;
				for (var i = 0; i < oldCount; i++)
				{
					var entry = this.entries[i];

					while (entryToAdd != null && entryToAdd.Thumbprint.CompareTo(entry.Thumbprint) <= 0)
					{
						mergedEntries[index++] = entryToAdd;
						++entryToAddIndex;
						entryToAdd = (entryToAddIndex < count) ? this.entriesToAdd[entryToAddIndex] : null;
					}

					mergedEntries[index++] = entry;
				}

				while (entryToAdd != null)
				{
					mergedEntries[index++] = entryToAdd;
					++entryToAddIndex;
					if (entryToAddIndex >= count) break;
					entryToAdd = this.entriesToAdd[entryToAddIndex];
				}

				this.rwLock.EnterWriteLock();
				try
				{
					this.entries = mergedEntries;
					this.entriesCount = index;

					Array.Clear(this.entriesToAdd, 0, this.entriesToAddCount);
					this.entriesToAddCount = 0;
					this.IsDirty = true;
				}
				finally
				{
					this.rwLock.ExitWriteLock();
				}
			}
			finally
			{
				this.rwLock.ExitUpgradeableReadLock();
			}
		}

		#endregion // Data Index Manipulation


		#region Entry Lookup and Reference Counting

		private static void VerifyThatListIsSorted(InstanceEntry[] list, int count, string description)
		{
			for (var i = 1; i < count; i++)
			{
				var prevThumbprint = list[i - 1].Thumbprint;
				var currThumbprint = list[i].Thumbprint;
				var result = prevThumbprint.CompareTo(currThumbprint);
				if (result == 0)
				{
					var error = string.Format(Resources.Duplicate_data_index_entry_detected_x_at_index_y,
						description, i, prevThumbprint);
					throw new InvalidDataException(error);
				}
				if (result > 0)
				{
					var error = string.Format(Resources.Unsorted_data_index_entry_detected_x, description,
						i - 1, i, prevThumbprint, currThumbprint);
					throw new InvalidDataException(error);
				}
			}
		}

		private static InstanceEntry TryFindEntry(InstanceEntry[] container, int count, byte[] thumbprint)
		{
			var index = FindIndex(container, count, thumbprint);
			if (index < 0)
				return null;

			return container[index];
		}

		private static int FindIndexUsingBinarySearch(InstanceEntry[] container, byte[] thumbprint)
		{
			if ((container == null) || (container.Length == 0))
				return -1;

			int imin;
			int imax;
			// Interpolation guess: the first thumbprint byte scaled to the array length picks the
			// first probe, e.g. byte 0x80 in 1000 entries probes index 500, before falling back to
			// plain binary search.
			var k = (int) (((long) thumbprint[0] * container.Length) >> 8);
			var midValue = container[k].Thumbprint;
			int result;

			result = midValue.CompareTo((Thumbprint) thumbprint);
			if (result == 0)
			{
				return k;
			}

			if (result < 0)
			{
				imin = k + 1;
				imax = container.Length - 1;
			}
			else
			{
				imin = 0;
				imax = k - 1;
			}

			while (imin <= imax)
			{
				var m = imin + ((imax - imin) >> 1);
				midValue = container[m].Thumbprint;

				result = midValue.CompareTo((Thumbprint) thumbprint);
				if (result == 0)
				{
					return m;
				}

				if (result < 0)
					imin = m + 1;
				else imax = m - 1;
			}

			// Like Array.BinarySearch, a miss returns the bitwise complement of the insertion
			// point, so callers test for a negative value and use ~index to insert.
			return ~imin;
		}

		private static int FindIndex(InstanceEntry[] container, int count, byte[] thumbprint)
		{
			if (count == 0)
				return -1;

			int imin;
			int imax;
			{
				imin = 0;
				imax = count - 1;

				long thumbprintBucket = GetBucket(thumbprint);
				var thumbprintValue = new Thumbprint(thumbprint);
				while (imin <= imax)
				{
					if (imin == imax) // The thumbprint either comes before or after the finite range of the search interval
					{
						var arrayValue = container[imin].Thumbprint;
						var result = arrayValue.CompareTo(thumbprintValue);
						if (result == 0) // We found the index; that was easy as pie...
						{
							return imin;
						}

						// We found a gap where the thumbprint fits, meaning the thumbprint doesn't exist
						if (result < 0)
							++imin;
						// The returned complement is the insertion point: after imin when the
						// single remaining element is smaller than the target, otherwise at imin.
						return ~imin;
					}

					var firstBucket = GetBucket(container[imin].Thumbprint.Value);
					if (thumbprintBucket < firstBucket)
					{
						return ~imin;
					}

					// If last bucket is hit then we are looking at the last index anyway
					var lastBucket = GetBucket(container[imax].Thumbprint.Value);
					if (thumbprintBucket > lastBucket)
					{
						++imax; // Just need to ensure they are reversed
						return ~imax;
					}

					var spanSize = imax - imin;
					var bucketSpan = lastBucket - firstBucket;
					// Interpolation step on the 32-bit bucket of the first four bytes, rounded to
					// nearest; e.g. imin 0, imax 100, buckets 0..1000 and target 250 gives m =
					// (100*250 + 500) / 1000 = 25. When bucketSpan is zero, first = target = last,
					// so the midpoint is probed and the middle-bucket branch below narrows the range.
					var m = bucketSpan == 0
						? imin + (spanSize >> 1)
						: imin + (int) ((spanSize * (thumbprintBucket - firstBucket) + (bucketSpan >> 1)) / bucketSpan);
					if (m < imin)
					{
						// This can never happen in theory, but just in case...
						return ~imin;
					}

					if (m > imax)
					{
						// This happens!
						++imax; // Just need to ensure they are reversed, see below
						return ~imax;
					}

					var middleBucket = GetBucket(container[m].Thumbprint.Value);
					if (middleBucket == thumbprintBucket)
					{
						var result = container[m].Thumbprint.CompareTo(thumbprintValue);
						if (result == 0) // We found the index; that was easy as pie...
						{
							return m;
						}

						if (result < 0)
							imin = m + 1;
						else imax = m - 1;

						continue;
					}

					if (middleBucket < thumbprintBucket)
						imin = m + 1;
					else imax = m - 1;
				}
			}

			return ~imin;
		}

		private static long GetBucket(byte[] value)
		{
			return
				(uint) ((value[0] << 24) |
				(value[1] << 16) |
				(value[2] << 8) |
				value[3]);
		}

		/// <summary>
		///     Traverses the relationship chain downwards and zeros the reference counts as it goes along.
		///     Should only be called in a critical section, if planning to keep the data index instance in the cache.
		/// </summary>
		/// <param name="thumbprintsToFilter">
		///     Enumerable of thumbprints to remove references for (may legitimately be null). These can
		///     be patch or
		///     non-patch entries!
		/// </param>
		public void RemoveAllReferences(IEnumerable<Thumbprint> thumbprintsToFilter)
		{
			var traverse = new List<Thumbprint>(thumbprintsToFilter ?? Enumerable.Empty<Thumbprint>());
			var entries = this.GetAllEntries();
			// Keeps only patches, to build a lookup from each pre-patch to the patches built on
			// it.
			entries.RemoveAll(patch => patch.PrePatchThumbprint.IsEmpty);
			var prePatchToThumbprint = entries.ToLookup(
				patch => patch.PrePatchThumbprint,
				patch => patch.Thumbprint,
				Thumbprint.Comparer);
			entries.Clear();
			entries.TrimExcess();

			while (traverse.Count > 0)
			{
				var thumbprint = traverse[traverse.Count - 1];
				traverse.RemoveAt(traverse.Count - 1);

				var entry = this.GetEntry(thumbprint);
				if (entry == null)
					continue;

				entry.ReferenceCount = 0;
				// Try traversing all patches for resetting reference count (to zero). Just to fix old data or something..
				traverse.AddRange(prePatchToThumbprint[entry.Thumbprint]);
				if (entry.Thumbprint.IsLegacyFormat)
				{
					Thumbprint legacyThumbprint = this.GetThumbprintFromLegacyThumbprint(entry.Thumbprint);
					if (!legacyThumbprint.IsEmpty)
						traverse.AddRange(prePatchToThumbprint[legacyThumbprint]);
				}
			}

			// Entries are zeroed from the given thumbprints through every patch that depends on
			// them, then purged.
			var count = this.PurgeZeroReferences(null);
			logger.Debug("Removed {0} entries from data index", count);
		}

		public void UpdateReferenceCounts(IEnumerable<ReferenceCounts> newRefCounts)
		{
			logger.Trace("About to update references for {0}", this);
			this.rwLock.EnterWriteLock();
			try
			{
				logger.Trace("Updating references for {0}", this);
				for (var i = 0; i < this.entriesCount; i++)
				{
					var entry = this.entries[i];
					lock (entry)
						entry.ReferenceCount = 0;
				}
				for (var i = 0; i < this.entriesToAddCount; i++)
				{
					var entry = this.entriesToAdd[i];
					lock (entry)
						entry.ReferenceCount = 0;
				}
				this.SetRunningTotals(0, 0, 0);
				this.IsDirty = true;

				foreach (var refCounts in newRefCounts)
				{
					var entry = refCounts.Entry;
					lock (entry)
						entry.ReferenceCount = refCounts.ChangedCount + refCounts.UnchangedCount + refCounts.PatchCount + refCounts.CleanVersionCount;
					this.runningOnDiskSizeDup += refCounts.ChangedCount * entry.LocalSize;
					if (this.runningProtectedSizeAll >= 0)
					{
						this.runningCountAll += refCounts.ChangedCount;
						this.runningProtectedSizeAll += refCounts.ChangedCount * entry.Thumbprint.Size;
					}
					logger.Trace("Updated reference count for {0}", entry);
				}

				logger.Trace("Updated references for {0}", this);
			}
			finally { this.rwLock.ExitWriteLock(); }
		}

		public void ClearPendingReferences()
		{
			logger.Trace("About to clear pending references for {0}", this);

			this.rwLock.EnterWriteLock();
			try
			{
				logger.Trace("Clearing pending references for {0}", this);

				var highlyAccurateCounts = false;
				for (var i = 0; i < this.entriesCount; i++)
				{
					var entry = this.entries[i];
					lock (entry)
					{
						if (entry.PendingReferenceCount > 0)
						{
							entry.PendingReferenceCount = 0;
							highlyAccurateCounts = true;
						}
					}
				}
				for (var i = 0; i < this.entriesToAddCount; i++)
				{
					var entry = this.entriesToAdd[i];
					lock (entry)
					{
						if (entry.PendingReferenceCount > 0)
						{
							entry.PendingReferenceCount = 0;
							highlyAccurateCounts = true;
						}
					}
				}

				if (highlyAccurateCounts)
					this.IsDirty = true;

				logger.Trace("Cleared pending references for {0}", this);
			}
			finally
			{
				this.rwLock.ExitWriteLock();
			}
		}

		public void CommitPendingReferences()
		{
			logger.Trace("About to commit pending references for {0}", this);

			this.rwLock.EnterWriteLock();
			try
			{
				logger.Trace("Committing pending references for {0}", this);

				var highlyAccurateCounts = false;
				for (var i = 0; i < this.entriesCount; i++)
				{
					var entry = this.entries[i];
					lock (entry)
					{
						if (entry.PendingReferenceCount > 0)
						{
							entry.ReferenceCount += entry.PendingReferenceCount;
							entry.PendingReferenceCount = 0;
							highlyAccurateCounts = true;
						}
					}
				}
				for (var i = 0; i < this.entriesToAddCount; i++)
				{
					var entry = this.entriesToAdd[i];
					lock (entry)
					{
						if (entry.PendingReferenceCount > 0)
						{
							entry.ReferenceCount += entry.PendingReferenceCount;
							entry.PendingReferenceCount = 0;
							highlyAccurateCounts = true;
						}
					}
				}

				if (highlyAccurateCounts)
					this.IsDirty = true;

				logger.Trace("Committed pending references for {0}", this);
			}
			finally
			{
				this.rwLock.ExitWriteLock();
			}
		}

		public List<InstanceEntry> GetAllEntries()
		{
			return this.GetAllEntriesWhere(null);
		}

		public List<InstanceEntry> GetAllEntriesWhere(Func<InstanceEntry, bool> predicate)
		{
			this.rwLock.EnterUpgradeableReadLock();
			try
			{
				this.MergeEntries();

				// Copies the array and then drops the unused tail past entriesCount.
				var matching = new List<InstanceEntry>(this.entries);
				if (this.entriesCount < this.entries.Length)
					matching.RemoveRange(this.entriesCount, this.entries.Length - this.entriesCount);
				if (predicate == null)
					return matching;

				if (matching.RemoveAll(entry => !predicate(entry)) > 0)
					matching.TrimExcess();
				return matching;
			}
			finally { this.rwLock.ExitUpgradeableReadLock(); }
		}

		public InstanceEntry GetEntry(Thumbprint thumbprint)
		{
			if (thumbprint.IsEmpty)
				return null;

			return this.AddReference(thumbprint, 0, 0, 0, Thumbprint.Empty, false, false, false);
		}

		public InstanceEntry GetValidEntry(Thumbprint thumbprint)
		{
			var entry = this.GetEntry(thumbprint);
			if (entry == null)
				throw new FileNotFoundException(Resources.Entry_is_not_present_in_data_index_x.FormatWith(thumbprint.ToShortString(true)));
			return entry;
		}

		internal InstanceEntry AddReferenceIfExists(LogicalFileEntry fileEntry)
		{
			return this.AddReference(fileEntry, false, false);
		}

		internal InstanceEntry AddReference(LogicalFileEntry fileEntry)
		{
			return this.AddReference(fileEntry, true, false);
		}

		public InstanceEntry AddPendingReference(LogicalFileEntry fileEntry)
		{
			return this.AddReference(fileEntry, true, pendingReference: true);
		}

		/// <summary>
		/// A pending reference on a new entry may create it.
		/// </summary>
		public InstanceEntry AddPendingReference(Thumbprint thumbprint, long localSize, Thumbprint prePatchThumbprint)
		{
			return this.AddReference(thumbprint, 1, localSize, 0, prePatchThumbprint, false, true, pendingReference: true);
		}

		// This method calls/is called by the RemoveReference method
		private InstanceEntry AddReference(LogicalFileEntry fileEntry, bool allowCreate, bool pendingReference)
		{
			if (fileEntry == null)
				throw new ArgumentNullException("fileEntry");

			var entry = this.AddReference(fileEntry.Thumbprint, 1, fileEntry.LocalSize, fileEntry.LocalCrc,
				fileEntry.GetPrePatchThumbprint(), false, allowCreate, pendingReference);
			if (entry == null || fileEntry.EntryType == IndexEntryType.Folder)
				return entry;

			// Directories don't add up so don't touch the total count and don't cache it; it is trivial to get the actual count

			//  Update the disk usage(totals)
			this.runningOnDiskSizeDup += fileEntry.LocalSize;

			// We depend on partially cached running totals to know how to behave here
			if (this.runningProtectedSizeAll >= 0) 
			{
				this.runningCountAll++;
				this.runningProtectedSizeAll += fileEntry.Size;
			}

			return entry;
		}

		internal void RemoveReference(LogicalFileEntry fileEntry)
		{
			if (fileEntry == null)
				throw new ArgumentNullException("fileEntry");

			this.RemoveReference(fileEntry.Thumbprint);

			if (fileEntry.EntryType != IndexEntryType.Folder)
			{
				// Update the disk usage(totals)
				this.runningOnDiskSizeDup -= fileEntry.LocalSize;

				// We depend on partially cached running totals to know how to behave here
				if (this.runningProtectedSizeAll >= 0) 
				{
					this.runningCountAll--;
					this.runningProtectedSizeAll -= fileEntry.Size;
				}
			}
		}

		internal void ChangeThumbprint(ref InstanceEntry entry, Thumbprint newThumbprint)
		{
			logger.Trace("Changing thumbprint for {0} to {1}", entry, newThumbprint);
			// Same thumbprint? Check is required due to legacy legacy hashes.
			if (entry.Thumbprint.Equals(newThumbprint))
				return;

			this.rwLock.EnterWriteLock();
			try
			{
				// Find and remove old existing entry
				var index = FindIndex(this.entries, this.entriesCount, (byte[]) entry.Thumbprint);
				// The entry is taken out of its list before the new thumbprint is set, since both
				// lists are sorted by thumbprint.
				if (0 <= index)
				{
					// Remove the entry from the big list
					--this.entriesCount;
					Array.Copy(this.entries, index + 1, this.entries, index, this.entriesCount - index);
					this.entries[this.entriesCount] = null;
				}
				else
				{
					index = FindIndex(this.entriesToAdd, this.entriesToAddCount, (byte[]) entry.Thumbprint);
					if (0 <= index)
					{
						// Remove the entry from the small list
						--this.entriesToAddCount;
						Array.Copy(this.entriesToAdd, index + 1, this.entriesToAdd, index, this.entriesToAddCount - index);
						this.entriesToAdd[this.entriesToAddCount] = null;
					}
					else
					{
						logger.Debug(Resources.Entry_is_not_present_in_data_index_x, entry);
						// Just change the thumbprint to the new one
						entry.Thumbprint = newThumbprint;
						return;
					}
				}
				this.IsDirty = true;

				// Check for and get existing entry with the same new thumbprint
				InstanceEntry existing = null;
				index = FindIndex(this.entries, this.entriesCount, (byte[]) newThumbprint);
				if (0 <= index)
					existing = this.entries[index];
				else
				{
					index = FindIndex(this.entriesToAdd, this.entriesToAddCount, (byte[]) newThumbprint);
					if (0 <= index)
						existing = this.entriesToAdd[index];
					else
					{
						// Add the new entry with the new thumbprint
						entry.Thumbprint = newThumbprint;
						logger.Trace("Adding modified entry {0}", entry);
						var targetIndex = ~index;
						if (targetIndex < this.entriesToAddCount)
							Array.Copy(this.entriesToAdd, targetIndex, this.entriesToAdd, targetIndex + 1,
								this.entriesToAddCount - targetIndex);
						this.entriesToAdd[targetIndex] = entry;
						++this.entriesToAddCount;
						if (this.entriesToAddCount >= MAX_ADD_LIST_LENGTH)
							this.MergeEntries();
					}
				}

				// Existing entry/merged with new entry so reference count needs to be combined (taking over the existing one)
				if (existing != null)
				{
					logger.Trace("Adding references from {0} to {1} and changing thumbprint", entry, existing);
					lock (existing)
					{
						existing.Thumbprint = newThumbprint;
						existing.ReferenceCount += entry.ReferenceCount;
					}
					entry = existing;
				}
			}
			finally
			{
				this.rwLock.ExitWriteLock();
			}
		}

		internal void ChangePrePatchReference(InstanceEntry patchEntry, Thumbprint newPrePatchThumbprint)
		{
			logger.Trace("Changing pre-patch reference for {0} from {1} to {2}",
				patchEntry.Thumbprint, patchEntry.PrePatchThumbprint, newPrePatchThumbprint);

			// Same pre-patch? They can both be the hash or one exists
			// Note, null is never passed in this method
			if (patchEntry.Thumbprint.Equals(newPrePatchThumbprint) || patchEntry.PrePatchThumbprint.Equals(newPrePatchThumbprint))
				return;

			// Avoid corrupted chains
			var checkThumbprint = newPrePatchThumbprint;
			// Walks the new pre-patch chain; finding the patch itself would form a loop.
			// GetValidEntry throws if a chain link is missing.
			while (!checkThumbprint.IsEmpty)
			{
				var checkEntry = this.GetValidEntry(checkThumbprint);
				if (checkEntry.Thumbprint.Equals(patchEntry.Thumbprint))
					throw new PatchChainLoopException(string.Format(
						Resources.Changing_the_pre_patch_reference_will_result_in_a_patch_loop_x, patchEntry,
						newPrePatchThumbprint.ToShortString(true)));
				checkThumbprint = checkEntry.PrePatchThumbprint;
			}

			// Remove existing pre-patch reference, if any.
			this.RemovePrePatchReference(patchEntry);

			if (!newPrePatchThumbprint.IsEmpty)
			{
				// An unknown local size (-1) is only filled in when a new entry is created.
				var entry = this.AddReference(newPrePatchThumbprint, 1, -1, 0, Thumbprint.Empty, true, false, false);
				if (entry != null)
					newPrePatchThumbprint = entry.Thumbprint;
				patchEntry.PrePatchThumbprint = newPrePatchThumbprint;
			}
		}

		internal void ChangeLocalSize(InstanceEntry entry, long newLocalSize)
		{
			if (entry.LocalSize == newLocalSize)
				return;

			logger.Trace("Updating local size from {0} to {1} for {2}", entry.LocalSize, newLocalSize, entry);
			this.runningOnDiskSizeDup -= entry.LocalSize;
			entry.LocalSize = newLocalSize;
			this.runningOnDiskSizeDup += entry.LocalSize;
		}

		internal void RemovePrePatchReference(InstanceEntry patchEntry)
		{
			if (patchEntry == null) throw new ArgumentNullException("patchEntry");
			if (!patchEntry.IsPatch) return;

			logger.Trace("Removing pre-patch reference for {0}", patchEntry);

			var entry = this.RemoveReference(patchEntry.PrePatchThumbprint);
			if (entry != null)
			{
				// Update the disk usage(totals)
				this.runningOnDiskSizeDup -= entry.LocalSize;

				// We depend on partially cached running totals to know how to behave here
				if (this.runningProtectedSizeAll >= 0) 
				{
					this.runningCountAll--;
					this.runningProtectedSizeAll -= entry.Thumbprint.Size;
				}
			}

			patchEntry.PrePatchThumbprint = Thumbprint.Empty;
		}

		// This method calls/is called by the 'AddReference' method
		private InstanceEntry RemoveReference(Thumbprint thumbprint)
		{
			return this.AddReference(thumbprint, -1, 0, 0, Thumbprint.Empty, false, false, false);
		}

		public InstanceEntry AddUnchangedReference(Thumbprint thumbprint, bool mustExist = true,
			bool pendingReference = false)
		{
			return this.AddReference(thumbprint, 1, 0, 0, Thumbprint.Empty, mustExist, false, pendingReference: pendingReference);
		}

		internal InstanceEntry AddReference(Thumbprint thumbprint, int logicalCount, int physicalCount, long localSize,
			uint localCrc, Thumbprint prePatchThumbprint)
		{
			var entry = this.AddReference(thumbprint, logicalCount, localSize, localCrc, prePatchThumbprint, false, true, false);
			// Physical counts go straight to the running totals; the "all" totals only while they
			// are tracked.
			if (this.runningProtectedSizeAll >= 0)
			{
				this.runningCountAll += physicalCount;
				this.runningProtectedSizeAll += physicalCount * thumbprint.Size;
			}
			this.runningOnDiskSizeDup += physicalCount * localSize;
			return entry;
		}

		/// <summary>
		///     Adds to the reference count for the given thumbprint, creating an entry if needed and allowed.
		///     The calling method can add or subtract to the count with any value; the value doesn't get cut off at zero even
		///     though the method returns null when the count becomes or stays zero.
		///     Doing this ensures relationships are synchronised between index entries, but the caller may subtract more than they
		///     actually add, net of which doesn't equal to zero.
		///     It is then up to the calling method to:
		///     - Compensate accordingly, e.g. taking over references as sometimes referenced entries are replaced.
		///     - Or output a warning message to the log file.
		/// </summary>
		/// <param name="thumbprint">The thumbprint.</param>
		/// <param name="count">The value to add to the current reference count. May be negative.</param>
		/// <param name="localSize">
		///     The local size of the file referenced by the thumbprint if it does not exist. Must be zero if
		///     the count is zero or negative.
		///     If the value is negative, it is only filled in if currently unknown for the referenced file.
		/// </param>
		/// <param name="localCrc">
		///     The locally computed CRC of the referenced file, if it does not exist. Must be zero if the
		///     count is zero or negative.
		/// </param>
		/// <param name="prePatchThumbprint">
		///     The data hash of the pre-patch version of the referenced file, if it has one. Must be
		///     empty if the count is zero or negative. Both for the local file on the client and in the data index, patch files
		///     always reference the pre-patch version of their client file.
		/// </param>
		/// <param name="mustExist">
		///     If true, an exception will be raised if the entry cannot be found. If false, a null
		///     value will be returned.
		///     A non-existing entry is never considered an exception if the count is zero or negative or if allowCreate == true.
		/// </param>
		/// <param name="allowCreate">
		///     If true, the referenced file will be created in the DataIndex if it is not already
		///     present. The data for the new entry will be taken from the localSize, localCrc and prePatchThumbprint arguments. If
		///     false, a null value will be returned instead- this is raised as an exception if the mustExist argument is true.
		///     Always ignored if the count is zero or negative.
		/// </param>
		/// <param name="pendingReference">
		///     If true, the pending reference count will be updated instead of the reference count
		///     that the index is stored with.
		/// </param>
		/// <returns>
		///     The InstanceEntry object, which is either already or now in the DataIndex, matching the specified thumbprint.
		///     This will be null if the count is zero, or if the entry does not exist and allowCreate or mustExist is false.
		/// </returns>
		public InstanceEntry AddReference(Thumbprint thumbprint, int count, long localSize, uint localCrc,
			Thumbprint prePatchThumbprint, bool mustExist, bool allowCreate, bool pendingReference)
		{
			if (thumbprint.IsEmpty)
				throw new ArgumentNullException("thumbprint");

			// A zero count is a pure lookup and takes only a read lock; any change takes an
			// upgradeable lock so the insert below can upgrade to a write lock.
			if (count == 0)
				this.rwLock.EnterReadLock();
			else
			{
				// Read-only indexes still allow lookups, but reject any change to the counts.
				if (this.ReadOnly)
					throw new InvalidOperationException(Resources.Data_index_is_currently_read_only);
				this.rwLock.EnterUpgradeableReadLock();
			}
			try
			{
				var list = this.entriesToAdd;
				InstanceEntry entry;
				// The small add list is searched first; its negative result is kept as the
				// insertion point for a new entry, which is always inserted into entriesToAdd.
				var index = FindIndex(this.entriesToAdd, this.entriesToAddCount, (byte[]) thumbprint);
				if (index < 0 && thumbprint.IsLegacyFormat) // Check the legacy hash map, which may be fooled with real hashes
				{
					var actualThumbprint = this.GetThumbprintFromLegacyThumbprint(thumbprint);
					if (!actualThumbprint.IsEmpty && !actualThumbprint.IsLegacyFormat)
					{
						var j = FindIndex(this.entries, this.entriesCount, (byte[]) actualThumbprint);
						if (0 <= j)
						{
							index = j;
							thumbprint = actualThumbprint;
							list = this.entries;
						}
						else
						{
							j = FindIndex(this.entriesToAdd, this.entriesToAddCount, (byte[]) actualThumbprint);
							if (0 <= j)
							{
								index = j;
								thumbprint = actualThumbprint;
							}
						}
					}
				}
				if (index < 0)
				{
					if (!thumbprint.SizeIsUnknown)
					{
						// If the two binary searches are a costly duo, then perhaps replace this one with something else
						var j = index;
						index = FindIndex(this.entries, this.entriesCount, (byte[]) thumbprint);
						if (0 <= index)
							list = this.entries;
						else index = j;
					}
					else
					{
						// A thumbprint of unknown size is matched by hash prefix and may have its
						// tail bytes rewritten to the matching entry's full hash.
						this.FindLegacyIndex(thumbprint, ref index, ref list);
					}

					if (index < 0)
					{
						// A missing entry is never created when the count is zero or negative;
						// null is returned instead.
						if (count <= 0)
							return null;
						if (mustExist)
							throw new PrePatchFileMissingException(
								string.Format(Resources.Unable_to_update_reference_count_for_missing_entry_with_x, thumbprint),
								thumbprint);
						if (!allowCreate)
							return null;
						if (!prePatchThumbprint.IsEmpty)
						{
							// We don't want or need to create patch chains, because patches are only supposed to reference the
							// pre-patch version of the client file (ignore "with chain" patch bases in the server code!)
							if (prePatchThumbprint.Equals(thumbprint))
								return this.AddReference(prePatchThumbprint, count, -1, 0, Thumbprint.Empty, mustExist: true,
									allowCreate: false, pendingReference: pendingReference);
							// A new patch entry holds one reference on its pre-patch entry; that
							// entry must already exist.
							var prePatchEntry = this.AddReference(prePatchThumbprint, 1, -1, 0, Thumbprint.Empty,
								mustExist: true, allowCreate: false, pendingReference: pendingReference);
							if (prePatchEntry != null)
								prePatchThumbprint = prePatchEntry.Thumbprint;
						}
						var refCount = pendingReference ? 0 : count;
						var pendingRefCount = pendingReference ? count : 0;
						this.rwLock.EnterWriteLock();
						try
						{
							entry = new InstanceEntry(thumbprint, prePatchThumbprint, refCount, pendingRefCount, localSize, localCrc, 0);
							this.InsertEntryToAdd(~index, entry);
							if (logger.IsTraceEnabled)
								logger.Trace("Added " + entry);
							// The add list has a fixed capacity of MAX_ADD_LIST_LENGTH, so it is
							// merged into the main list once it is full.
							if (this.entriesToAddCount >= MAX_ADD_LIST_LENGTH)
								this.MergeEntriesWithinWriteLock();

							this.IsDirty = true;
						}
						finally { this.rwLock.ExitWriteLock(); }

						return entry;
					}
				}

				entry = list[index];
				if (count == 0) // No change, so we are done
					return entry;

				if (!pendingReference)
				{
					int referenceCount;
					lock (entry)
					{
						referenceCount = entry.ReferenceCount + count;
						entry.ReferenceCount = referenceCount;
					}

					if (referenceCount < 0)
						logger.Debug("Invalid reference count for {0}", entry);
					if (logger.IsTraceEnabled)
						logger.Trace("Incremented reference count with {0} for {1}", count, entry);

					// When a patch loses its last reference it drops the one reference it held on
					// its pre-patch entry, which can cascade down the chain.
					if (referenceCount <= 0 && entry.PrePatchThumbprint.Value != null)
						this.RemoveReference(entry.PrePatchThumbprint);
				}
				else
				{
					int pendingReferenceCount;
					bool addReferenceToPrePatchEntry;
					lock (entry)
					{
						// The pre-patch entry only gets a pending reference when this entry's
						// pending count first rises from zero, so each patch adds at most one.
						addReferenceToPrePatchEntry = entry.PendingReferenceCount == 0 && count > 0;
						pendingReferenceCount = entry.PendingReferenceCount + count;
						entry.PendingReferenceCount = pendingReferenceCount;
					}
					if (addReferenceToPrePatchEntry)
					{
						// If a pendingReference is added to a reference-less patch entry then a reference needs to be added to its pre-patch entry
						if (!entry.PrePatchThumbprint.IsEmpty)
							this.AddReference(entry.PrePatchThumbprint, 1, -1, 0, Thumbprint.Empty, mustExist: true, allowCreate: false, pendingReference: true);
					}

					if (pendingReferenceCount < 0)
						logger.Debug("Invalid pending reference count for {0}", entry);
					if (logger.IsTraceEnabled)
						logger.Trace("Incremented pending reference count with {0} for {1}", count, entry);
				}

				this.IsDirty = true;
				return entry;
			}
			finally
			{
				// The lock released here must match the one taken above, which depends only on
				// count.
				if (count == 0)
					this.rwLock.ExitReadLock();
				else
					try
					{
						this.rwLock.ExitUpgradeableReadLock();
					}
					catch (Exception)
					{
						// Ignore
					}
			}
		}

		private void InsertEntryToAdd(int targetIndex, InstanceEntry entry)
		{
			if (targetIndex < entriesToAddCount)
				Array.Copy(entriesToAdd, targetIndex, entriesToAdd, targetIndex + 1, entriesToAddCount - targetIndex);
			entriesToAdd[targetIndex] = entry;
			++entriesToAddCount;
		}

		private void FindLegacyIndex(Thumbprint thumbprint, ref int index, ref InstanceEntry[] list)
		{
			// At this point the data index is having at least one real data entry!

			// Fairly standard search for index when a partial hash

			// If we find a partial hash in the data index then update the pre-patch thumbprint with the computed complete
			// hash. This typically happens when we find a new patch with an old(style) hash; the old hash can mean more than one
			// real hash and we don't know which value to use, apart from the most recently substituted one hopefully!

			// Binary search may locate an element with the same legacy hash (portion). But the legacy hash may be unique,
			// due to a new (full) hash being for a new file added after the old file or legacy hash.
			// Check the previous element to see if the legacy hash matches, otherwise it will remain -1 and the general
			// linear search below will be used.

			// Winding back the index to get to a possible iterator matching the legacy hash 
			var entriesIndex = FindIndex(this.entries, this.entriesCount, (byte[]) thumbprint);
			var idx = entriesIndex < 0 ? ~entriesIndex - 1 : entriesIndex;
			var isFoundInEntries = false;
			if (0 <= idx)
			{
				var entry = this.entries[idx];
				if (entry.Thumbprint.HashEquals(thumbprint))
				{
					isFoundInEntries = true;

					// In this scenario, since it has matched to the array just before this one in the two lists
					// logically joined, let's see if there are more. If so, we need the DataIndex logic behind all this
					// to take this into account.
					if (idx < (this.entriesCount - 1))
					{
						var nextEntry = this.entries[idx + 1];
						// Really would be a duplicate entry... we really ought to try invalidating this situation somewhere
						if (nextEntry.Thumbprint.HashEquals(thumbprint))
						{
							DuplicateHashDetected();
						}
					}
				}
			}

			// Normal case where we iterate both lists
			index = FindIndex(this.entriesToAdd, this.entriesToAddCount, (byte[]) thumbprint);
			if (index < 0)
			{
				index = ~index - 1;
			}
			if (0 <= index)
			{
				var entry = this.entriesToAdd[index];
				if (entry.Thumbprint.HashEquals(thumbprint))
				{
					if (isFoundInEntries)
					{
						DuplicateHashDetected();
					}
					if (index < (this.entriesToAddCount - 1))
					{
						var nextEntry = this.entriesToAdd[index + 1];
						// If there are two list items with the same legacy hash then we cannot tell which is referenced by the
						// incoming 'thumbprint', so we cannot pick one as a pre-patch candidate
						if (nextEntry.Thumbprint.HashEquals(thumbprint))
						{
							DuplicateHashDetected();
						}
					}

					// Copy the real hash to the legacy hash prefix so we references will get applied to the newly entered one
					Buffer.BlockCopy(entry.Thumbprint.Value, (entry.Thumbprint.Value.Length - 8), thumbprint.Value,
						(thumbprint.Value.Length - 8), 8);
				}
				else
				{
					// The actual hash legacy hash portion doesn't match after-all
					index = -1;
				}
			}

			// Loose end
			if (isFoundInEntries)
			{
				list = this.entries;
				index = idx;
				var entry = this.entries[idx];
				// Copy the real hash to the legacy hash prefix so we references will get applied to the newly entered one
				// Partial hashes get resolved to full legacy hashes whether they are a simple hash or one forming a dedupe
				// pool.
				Buffer.BlockCopy(entry.Thumbprint.Value, (entry.Thumbprint.Value.Length - 8), thumbprint.Value,
					(thumbprint.Value.Length - 8), 8);
			}
			else
			{
				list = this.entriesToAdd;
			}
		}

		private static void DuplicateHashDetected()
		{
			throw new InvalidOperationException("Possible duplicate data hash detected.");
		}

		/// <summary>
		///     Purges the zero-referenced entries in the data index.
		///     Must only be called in a critical section if the data index is to be kept in the cache.
		///     Cannot reduce the size of the data index file; checkup must be performed for that.
		/// </summary>
		/// <param name="deprecatedFileNames">
		///     List to add the deleted entries' data file names to, or null if names should not be
		///     tracked.
		/// </param>
		/// <param name="addSmallFilesToList">
		///     If true, will add the file names of small files to the deprecated file names list, if given
		///     and if files are deleted. If false, will ignore the deleted small file entries.
		///     This argument is ignored if the deprecatedFileNames is null.
		/// </param>
		/// <returns>The number of entries deleted from the data index.</returns>
		public int PurgeZeroReferences(List<byte[]> deprecatedFileNames, bool addSmallFilesToList = false)
		{
			logger.Trace("About to purge zero references for {0}", this);

			int deleteCount = 0;

			this.rwLock.EnterWriteLock();
			try
			{
				var stopwatch = Stopwatch.StartNew();

				this.MergeEntries();

				// Check, and possibly update, all reference counts for all entries and check their relationships
				var hasZeroReferences = false;
				for (var i = 0; i < this.entriesCount; i++)
				{
					var entry = this.entries[i];

					if (entry.ReferenceCount < 0)
					{
						logger.Debug("Negative reference count: {0}", entry);
						entry.ReferenceCount = 0;
						this.IsDirty = true;
						hasZeroReferences = true;
					}

					if (entry.TotalReferenceCount == 0)
					{
						hasZeroReferences = true;
						continue;
					}

					var prePatchThumbprint = entry.PrePatchThumbprint;
					while (!prePatchThumbprint.IsEmpty)
					{
						var prePatchEntry = this.GetEntry(prePatchThumbprint);
						if (prePatchEntry == null)
						{
							var error = string.Format(
								Resources.Invalid_data_index_entry_x_pre_patch_entry_y_is_not_present_in_data_index,
								entry.Thumbprint.ToShortString(true), prePatchThumbprint.ToShortString(true));
							throw new InvalidDataException(error);
						}
						if (prePatchEntry.TotalReferenceCount <= 0)
						{
							logger.Debug("Cannot remove data index entry that has dependencies: {0}, required by {1}",
								prePatchEntry, entry);
							// A pre-patch entry still needed by a referenced patch is kept by
							// forcing its count to one, and it is not purged.
							prePatchEntry.ReferenceCount = 1; // Update reference count. It might have a pending reference as well. Hmm :/
							this.IsDirty = true;
						}
						prePatchThumbprint = prePatchEntry.PrePatchThumbprint;
					}
				}

				if (hasZeroReferences)
				{
					var index = -1;
					for (var i = 0; i < this.entriesCount; i++)
					{
						var entry = this.entries[i];

						// Copy entries to the beginning of the list (normally this loop doesn't need to do
						// much, it will just check the array and then do nothing further)
						if (entry.TotalReferenceCount > 0)
						{
							++index;
							// Compacts the kept entries forward in place, keeping their order.
							if (index < i) this.entries[index] = entry;
							continue;
						}

						// Delete the entry
						++deleteCount;
						logger.Trace("Removing deprecated entry {0}", entry);
						if (deprecatedFileNames != null && (addSmallFilesToList || !entry.IsSmallFile))
							deprecatedFileNames.Add(entry.Thumbprint.GetHashForFileName());
					}
					if (deleteCount > 0)
					{
						Array.Clear(this.entries, index + 1, deleteCount);
						this.entriesCount -= deleteCount;
						this.IsDirty = true;
					}
				}

				logger.Debug(
					"DataIndex purging took {0} ms and removed {1:N0} entries. DataIndex now contains {2:N0} entries. {3}",
					stopwatch.ElapsedMilliseconds, deleteCount, this.entriesCount,
					this);
			}
			finally
			{
				this.rwLock.ExitWriteLock();
			}
			return deleteCount;
		}

		/// <summary>
		///     Updates the data index with the current contents of the local file on disk. Should only be called in a critical
		///     section.
		/// </summary>
		/// <param name="entry">The data index entry to update reference counts and CRC for.</param>
		/// <param name="cancellationToken">Cancellation token for the operation, used to immediately stop hashing of large files</param>
		/// <param name="globalDir">
		///     The 'global' directory in which the new pre-patch directory will be created as a hard link
		///     for the account data folder's pre-patch directory.
		/// </param>
		/// <param name="traverseWholeChain">
		///     If true the check of entry is conducted going upwards in prepatch chain.
		///     This happens only on gen1 non-container file entries
		/// </param>
		/// <param name="onUpdateLocation">
		///     Optionally called if the location in the data index list of entries changes,
		///     thus requiring additional update of the state in the caller.
		/// </param>
		public void SyncEntryAndFileGen1(
			InstanceEntry entry, CancellationToken cancellationToken, string globalDir = null, bool traverseWholeChain = false, Action<InstanceEntry> onUpdateLocation = null)
		{
			if (this.DataFolder == null)
				return;

			logger.Trace("Syncing data index with Gen1 file on disk (traverseWholeChain = {1}): {0}", entry, traverseWholeChain);
			while (entry != null)
			{
				// in case of gen1 update to gen3 process, the dataIndex is not loaded yet.
				if (entry.Thumbprint.IsLegacyFormat)
					break;

				using (var dataFile = new DataFileGen1(this, entry, cancellationToken))
				{
					dataFile.CalculatePath();
					
					// Since the object is created associated to a gen3 data index, the IsPatch flag at this point is set
					// based on the Thumbprint Size to be either 40 or 64. When reading a file, there may be situations
					// where this flag is not correct. Hence we need to read the file headers. In the call
					// to dataFile.Open(), the flag will be updated. The rest of the code expects this to be updated and
					// thus can't be moved before dataFile.Open() call.
					try
					{
						dataFile.Open();
					}
					catch (IOException io)
					{
						logger.Debug(io, io.Message);
						// Deleted from disk - no data file present
						entry.PresentOnDisk = false;
						// An unreadable file marks the entry missing and stops the chain walk.
						break;
					}
					ChangeLocalSize(entry, dataFile.DataLength);
					entry.PresentOnDisk = true;
					entry.IsSmallFile = dataFile.IsSmallFile;
					entry.VolumeId = dataFile.VolumeId;
					entry.LocalCrc = dataFile.DataCrc;

					// ReSharper disable once PossibleNullReferenceException
					var oldPrePatchHashForFileName = entry.PrePatchThumbprint.GetHashForFileNameOrDefault();

					// Did the patch status or patch reference change on disk?
					var prePatchUpdateRequired = !dataFile.PrePatchHashForFileName.ContentsEquals(oldPrePatchHashForFileName);
					var patchStatusChanged = entry.IsPatch != dataFile.IsPatch;

					// A new pre-patch is specified?
					if (patchStatusChanged || prePatchUpdateRequired)
					{
						// ReSharper disable object To StringInterpolation
						if (logger.IsTraceEnabled)
						{
							if (patchStatusChanged)
								logger.Trace("IsPatch mismatch: index = {0}, file = {1}", entry.IsPatch, dataFile.IsPatch);
							if (prePatchUpdateRequired)
							{
								var indexPrePatchName = oldPrePatchHashForFileName != null
									? Storage.GetBucketFileName(oldPrePatchHashForFileName)
									: "<null>";
								var filePrePatchName = dataFile.PrePatchHashForFileName != null
									? Storage.GetBucketFileName(dataFile.PrePatchHashForFileName)
									: "<null>";
								logger.Trace("Pre-Patch mismatch: index = {0}, file = {1}", indexPrePatchName, filePrePatchName);
							}
						}
						// ReSharper restore object To StringInterpolation

						if (!dataFile.IsPatch)
						{
							this.ChangePrePatchReference(entry, Thumbprint.Empty);
							break;
						}

						// Releases the file lock before the pre-patch entries are added or
						// changed.
						dataFile.GetDataStreamForReading().Close(); // Close to immediately release lock on file

						var newPrePatchThumbprint = dataFile.PrePatchThumbprint;
						// Create hard-link for patch base for x64 processor style pattern
						if (globalDir != null)
						{
							var prePatchFileName = newPrePatchThumbprint.GetFileNameOrDefault();
							if (prePatchFileName != null)
							{
								var source = Formatting.CombinePath(globalDir, prePatchFileName);
								var destination = Formatting.CombinePath(this.DataFolder, prePatchFileName);
								if (!Storage.FileSystem.Exists(destination))
									Storage.FileSystem.CreateHardLink(source, destination);
							}
						}

						// Defensive programming: Guarantee traversal to the entire chain if there is a pre-patch, even if the 
						// code stops before reaching the end.
						traverseWholeChain = true;

						var prePatchEntry = this.GetEntry(newPrePatchThumbprint);
						// If the pre-patch entry isn't present or matching then we need an entry to reference in the data index
						// and a record when uploading to the server.
						if (prePatchEntry == null)
						{
							if (logger.IsTraceEnabled)
								logger.Trace("Adding pre-patch entry with {0}", newPrePatchThumbprint.ToShortString(true));
							prePatchEntry = this.AddReference(newPrePatchThumbprint, 1, -1, 0, Thumbprint.Empty, false, true, false);
							onUpdateLocation?.Invoke(prePatchEntry);
						}
						if (prePatchEntry != null)
							this.ChangePrePatchReference(entry, prePatchEntry.Thumbprint);
						// In case the pre-patch entry can't be determined, then use a null value instead
						// and let the caller figure it out (in a real scenario this shouldn't happen theoretically)

						entry = prePatchEntry;
					}
					else
					{
						if (traverseWholeChain && entry.IsPatch)
							entry = this.GetEntry(entry.PrePatchThumbprint);
						else
							break;
					}
				}
			}  // (outer) while (entry != null)
		}

		/// <summary>
		///     Updates the data index with the current contents of the local container file on disk. Should only be called in a
		///     critical section.
		/// </summary>
		/// <param name="entry">The data index entry to update reference counts and CRC for.</param>
		/// <param name="cancellationToken">Cancellation token for the operation, used to immediately stop hashing of large files</param>
		/// <param name="globalDir">
		///     The 'global' directory in which the new pre-patch directory will be created as a hard link
		///     for the account data folder's pre-patch directory.
		/// </param>
		/// <param name="traverseWholeChain">
		///     If true the check of entry is conducted going upwards in prepatch chain.
		///     This happens only on gen1 non-container file entries
		/// </param>
		/// <param name="onUpdateLocation">
		///     Optionally called if the location in the data index list of entries changes,
		///     thus requiring additional update of the state in the caller.
		/// </param>
		public void SyncEntryAndFileGen3(
			InstanceEntry entry, CancellationToken cancellationToken, string globalDir = null, bool traverseWholeChain = false, Action<InstanceEntry> onUpdateLocation = null)
		{
			if (this.DataFolder == null)
				return;

			logger.Trace("Syncing data index with Gen3 file on disk (traverseWholeChain = {1}): {0}", entry, traverseWholeChain);
			while (entry != null)
			{
				using (var dataFile = new DataFileGen3(this, entry, cancellationToken))
				{

					// Since the object is created associated to a gen3 data index, the IsPatch flag at this point is set
					// based on the Thumbprint Size to be either 40 or 64. When reading a file, there may be situations
					// where this flag is not correct. Hence we need to read the file headers. In the call
					// to dataFile.Open(), the flag will be updated. The rest of the code expects this to be updated and
					// thus can't be moved before dataFile.Open() call.
					try
					{
						dataFile.Open();
					}
					catch (IOException io)
					{
						logger.Debug(io, io.Message);
						// Deleted from disk - no data file present
						entry.PresentOnDisk = false;
						break;
					}
					ChangeLocalSize(entry, dataFile.DataLength);
					entry.PresentOnDisk = true;
					entry.IsSmallFile = dataFile.IsSmallFile;
					entry.VolumeId = dataFile.VolumeId;

					// ReSharper disable once PossibleNullReferenceException
					var oldPrePatchHashForFileName = entry.PrePatchThumbprint.GetHashForFileNameOrDefault();

					// Did the patch status or patch reference change on disk?
					var prePatchUpdateRequired = !dataFile.PrePatchHashForFileName.ContentsEquals(oldPrePatchHashForFileName);
					var patchStatusChanged = entry.IsPatch != dataFile.IsPatch;

					// A new pre-patch is specified?
					if (patchStatusChanged || prePatchUpdateRequired)
					{
						// ReSharper disable object To StringInterpolation
						if (logger.IsTraceEnabled)
						{
							if (patchStatusChanged)
								logger.Trace("IsPatch mismatch: index = {0}, file = {1}", entry.IsPatch, dataFile.IsPatch);
							if (prePatchUpdateRequired)
							{
								var indexPrePatchName = oldPrePatchHashForFileName != null
									? Storage.GetBucketFileName(oldPrePatchHashForFileName)
									: "<null>";
								var filePrePatchName = dataFile.PrePatchHashForFileName != null
									? Storage.GetBucketFileName(dataFile.PrePatchHashForFileName)
									: "<null>";
								logger.Trace("Pre-Patch mismatch: index = {0}, file = {1}", indexPrePatchName, filePrePatchName);
							}
						}
						// ReSharper restore object To StringInterpolation

						if (!dataFile.IsPatch)
						{
							this.ChangePrePatchReference(entry, Thumbprint.Empty);
							break;
						}

						dataFile.GetDataStreamForReading().Close(); // Close to immediately release lock on file

						var newPrePatchThumbprint = dataFile.PrePatchThumbprint;
						// Create hard-link for patch base for x64 processor style pattern
						if (globalDir != null)
						{
							var prePatchFileName = newPrePatchThumbprint.GetFileNameOrDefault();
							if (prePatchFileName != null)
							{
								var source = Formatting.CombinePath(globalDir, prePatchFileName);
								var destination = Formatting.CombinePath(this.DataFolder, prePatchFileName);
								if (!Storage.FileSystem.Exists(destination))
									Storage.FileSystem.CreateHardLink(source, destination);
							}
						}

						var prePatchEntry = this.GetEntry(newPrePatchThumbprint);
						// If the pre-patch entry isn't present or matching then we need an entry to reference in the data index
						// and a record when uploading to the server.
						if (prePatchEntry == null)
						{
							if (logger.IsTraceEnabled)
								logger.Trace("Adding pre-patch entry with {0}", newPrePatchThumbprint.ToShortString(true));
							prePatchEntry = this.AddReference(newPrePatchThumbprint, 1, -1, 0, Thumbprint.Empty, false, true, false);
							onUpdateLocation?.Invoke(prePatchEntry);
						}
						if (prePatchEntry != null)
							this.ChangePrePatchReference(entry, prePatchEntry.Thumbprint);
						// In case the pre-patch entry can't be determined, then use a null value instead
						// and let the caller figure it out (in a real scenario this shouldn't happen theoretically)

						entry = prePatchEntry;
					}
					else
					{
						if (traverseWholeChain && entry.IsPatch)
							entry = this.GetEntry(entry.PrePatchThumbprint);
						else
							break;
					}
				}
			}  // (outer) while (entry != null)
		}

		#endregion // Entry Lookup and Reference Counting


		#region Check Missing Files

		public List<InstanceEntry> GetMissingFiles()
		{
			return this.GetAllEntriesWhere(entry => (entry != null) && (entry.TotalReferenceCount > 0) && !entry.PresentOnDisk);
		}

		/// <summary>
		///     Sets the PresentOnDisk flag on all of the entries.
		/// </summary>
		/// <param name="presentOnDisk">The new value for the PresentOnDisk flag.</param>
		public void SetAllPresentOnDisk(bool presentOnDisk)
		{
			logger.Trace("Setting all present-on-disk to {0} for {1}", presentOnDisk, this);
			rwLock.EnterReadLock();
			try
			{
				// Only a read lock is taken: the flags are changed on the entries, and the arrays
				// themselves are not changed.
				for (var i = 0; i < this.entriesCount; i++)
					this.entries[i].PresentOnDisk = presentOnDisk;
				for (var i = 0; i < this.entriesToAddCount; i++)
					this.entriesToAdd[i].PresentOnDisk = presentOnDisk;
				this.IsDirty = true;
			}
			finally
			{
				rwLock.ExitReadLock();
			}
		}

		#endregion // Check Missing Files


		#region Usage Stats

		public void GetUsageStats(out int count, out int countAll, out int countDup, out int countSmall, out int countMissing,
			out long protectedSize, out long protectedSizeAll, out long protectedSizeDup, out long protectedSizeMissing,
			out long onDiskSize, out long onDiskSizeDup, out long onDiskSizeMissing)
		{
			this.rwLock.EnterUpgradeableReadLock();
			try
			{
				this.MergeEntries();

				count = this.entriesCount;
				countAll = this.runningCountAll;
				countDup = 0;
				countSmall = 0;
				countMissing = 0;
				protectedSize = 0;
				protectedSizeAll = this.runningProtectedSizeAll;
				protectedSizeDup = 0;
				protectedSizeMissing = 0;
				onDiskSize = 0;
				onDiskSizeDup = this.runningOnDiskSizeDup;
				onDiskSizeMissing = 0;

				for (var i = 0; i < this.entriesCount; i++)
				{
					var entry = this.entries[i];

					countDup += entry.ReferenceCount;
					var size = entry.Thumbprint.Size;
					protectedSize += size;
					protectedSizeDup += size * entry.ReferenceCount;
					if (entry.IsPatch && !entry.PrePatchThumbprint.SizeIsUnknown)
					{
						protectedSizeDup -= entry.PrePatchThumbprint.Size;
						countDup--;
					}
					onDiskSize += entry.LocalSize;
					if (!entry.PresentOnDisk)
					{
						countMissing++;
						protectedSizeMissing += size;
						onDiskSizeMissing += entry.LocalSize;
					}
					if (entry.IsSmallFile)
						countSmall++;
				}
			}
			finally
			{
				this.rwLock.ExitUpgradeableReadLock();
			}

			// The running totals can never be less than the unique totals
			if (countAll < count && countAll >= 0)
				countAll = count;
			if (countDup < count)
				countDup = count;
			if (protectedSizeAll < protectedSize && protectedSizeAll >= 0)
				protectedSizeAll = protectedSize;
			if (protectedSizeDup < protectedSize)
				protectedSizeDup = protectedSize;
			if (onDiskSizeDup < onDiskSize)
				onDiskSizeDup = onDiskSize;
		}

		public void SetRunningTotals(int countAll, long protectedSizeAll, long onDiskSizeDup)
		{
			this.rwLock.EnterWriteLock();
			try
			{
				this.runningCountAll = countAll;
				this.runningProtectedSizeAll = protectedSizeAll;
				this.runningOnDiskSizeDup = onDiskSizeDup;
				// A negative protectedSizeAll marks the "all" totals as untracked, and version 3
				// has no fields for them.
				this.IndexVersion = this.runningProtectedSizeAll < 0 ? (byte) INDEX_VERSION_TOTALS_IN_HEADER : (byte) INDEX_VERSION_TRACK_LOCAL_DEDUPE;
				this.IsDirty = true;
			}
			finally { this.rwLock.ExitWriteLock(); }
		}

		private void PersistDirtyStatus()
		{
			if (!canPersistDirtyFlag)
				return;

			if (isDirty) // If this instance is dirty, we save the fact that we saved!
			{
				// The dirty marker file is created once per dirty period; if the index was loaded
				// dirty, the existing marker is left until the next full load.
				if (!savedDirty && !WasLoadedDirty)
				{
					logger.Trace("Creating dirty file for {0}", this);
					Storage.CreateFile(DataFolder.CombinePath("DataIndex.dirty")).Close();
					savedDirty = true;
				}
			}
			else if (!WasLoadedDirty)
			{
				savedDirty = false;
				this.RemoveDirtyStatus();
			}
		}

		private bool GetDirtyStatus()
		{
			return File.Exists(DataFolder.CombinePath("DataIndex.dirty"));
		}

		internal void RemoveDirtyStatus()
		{
			Storage.DeleteFile(DataFolder.CombinePath("DataIndex.dirty"), false);
		}

		public void AdjustRunningTotals(int count, long protectedSize, long onDiskSize)
		{
			this.rwLock.EnterWriteLock();
			try
			{
				// The on-disk duplicate total is always adjusted; the "all" totals only while they
				// are tracked, which a negative value rules out.
				this.runningOnDiskSizeDup += onDiskSize;

				// We depend on partially cached running totals to know how to behave here
				if (this.runningProtectedSizeAll >= 0) 
				{
					this.runningCountAll += count;
					this.runningProtectedSizeAll += protectedSize;
				}
				this.IsDirty = true;
			}
			finally
			{
				this.rwLock.ExitWriteLock();
			}
		}

		#endregion // Usage Stats
	}
}
