/*
 * Filters stored entries down to those that still need conversion, advancing progress once per
 * entry as it checks them. An entry counts as converted only when the hash map gives it a new
 * thumbprint and the converted data actually exists. For small files that data must be in the
 * container's hash set; for other files it must be a bucket file in the data directory.
 */
using System.Collections.Generic;
using System.Linq;
using Garmevan.StoragePlatform.StorageServer.SingleInstanceStorage;
using Renvinex.Utilities;
using Renvinex.Utilities.Strings;
using Renvinex.StoragePlatform.Indexing;
using Garmevan.StoragePlatform.Indexing;

namespace Garmevan.StoragePlatform.StorageServer.Tasks.Gen2.DataConversion
{
	internal class FilesToConvertProvider
	{
		private readonly IProgress progress;
		private readonly ITaskLogger logger;
		private readonly string dataDir;

		public FilesToConvertProvider(string dataDir, IProgress progress, ITaskLogger logger)
		{
			this.progress = progress;
			this.logger = logger;
			this.dataDir = dataDir;
		}

		public List<InstanceEntry> GetFilesToConvert(IList<InstanceEntry> allFiles, IDictionary<Thumbprint, Thumbprint> hashMap, SmallFileContainer smallFileContainer)
		{
			var convertedSmallFiles = smallFileContainer.GetHashesOfFilesInContainer();

			// Progress is sized to the full list because the filter predicate advances it once for
			// every entry, converted or not.
			progress.StartProgress(allFiles.Count, true, Properties.Resources.file, true);

			var files = allFiles.Where(entry => !IsFileConverted(entry, convertedSmallFiles, hashMap)).ToList();

			progress.StopProgress();
			return files;
		}

		private bool IsFileConverted(InstanceEntry entry, HashSet<byte[]> convertedSmallFiles, IDictionary<Thumbprint, Thumbprint> hashMap)
		{
			progress.AdvancePositionThreadSafe(1L);

			// An entry with no mapping has never been converted.
			if(!hashMap.TryGetValue(entry.Thumbprint, out var newThumbprint))
			{
				return false;
			}

			// The new thumbprint's file-name hash is used both for the container lookup and to
			// build the bucket file name.
			var dataKeyHash = newThumbprint.GetHashForFileName();
			var fileName = Storage.GetBucketFileName(dataKeyHash);

			if(entry.IsSmallFile)
			{
				if(convertedSmallFiles.Contains(dataKeyHash))
				{
					logger.LogTrace("Small file was previously converted: {0}", fileName);
					return true;
				}

				// A mapping without data in the container counts as unconverted, so the file is
				// converted again.
				logger.LogTrace("Small file is in hash map but not in container: {0}", fileName);
				return false;
			}

			if(Storage.FileSystem.Exists(Formatting.CombinePath(dataDir, fileName)))
			{
				logger.LogTrace("File was previously converted: {0}", fileName);
				return true;
			}

			// Likewise, a mapping whose file is missing from the data directory sends the entry
			// back for conversion.
			logger.LogTrace("File is in hash map but not on disk: {0}", fileName);
			return false;
		}
	}
}
