/*
 * Converts each link of a stored chain from the older data file format into new encrypted,
 * compressed files in one streaming pass. ConvertChain opens the chain. AddChainLinkIOMap wraps
 * each link's input so every byte read is hashed, counted and fed to diff calculators.
 * FullyReadAllLinksInChain drains each link and stamps its thumbprint. DisposeChain then moves,
 * links and indexes the finished outputs, or deletes the incomplete ones. Per-link state lives in
 * ChainLinkIOMap objects, which are linked so that one link's input also serves as the next link's
 * old data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.StorageServer.SingleInstanceStorage;
using NLog;
using Renvinex.StoragePlatform.Indexing;
using Renvinex.Utilities;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Compression;
using Renvinex.Utilities.Concurrency;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.Cryptography.OpenSSL;
using Renvinex.Utilities.Patching;
using Renvinex.Utilities.Streams;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.StorageServer.Tasks.Gen2.DataConversion
{
	internal class ChainConverter
	{
		/// <summary>
		/// High compression defaults on, and the async diff writer is used, only when the machine
		/// reports at least four logical processors.
		/// </summary>
		private static readonly bool useConcurrency = (Environment.ProcessorCount >= 4);

		private readonly DataIndex dataIndex;

		private readonly bool asyncStreamsEnabled;

		private readonly bool fileCachingEnabled;

		private readonly string globalDataDir;

		private readonly byte[] dataKey;

		private readonly string workDir;

		private readonly string dataDir;

		private readonly int deltaBlockSize;

		private readonly int writeBlockSize;

		private readonly bool useHighCompression;

		private readonly CancellationTokenSource cancellationTokenSource;

		private readonly ITaskLogger logger;

		private readonly ByteCounterStream.StreamProgressDelegate updateProgressUsingDeltas;

		public ChainConverter(
			DataIndex dataIndex,
			string globalDataDir,
			byte[] dataKey,
			string workDir,
			string dataDir,
			CancellationTokenSource cancellationTokenSource,
			ITaskLogger logger,
			ByteCounterStream.StreamProgressDelegate updateProgressUsingDeltas,
			IDictionary<string, string> taskParams,
			int deltaBlockSize)
		{
			this.dataIndex = dataIndex;

			this.globalDataDir = globalDataDir;
			this.dataKey = dataKey;

			this.workDir = workDir;
			this.dataDir = dataDir;

			this.cancellationTokenSource = cancellationTokenSource;
			this.logger = logger;

			this.updateProgressUsingDeltas = updateProgressUsingDeltas;

			this.deltaBlockSize = deltaBlockSize;

			var settings = SSGlobals.Settings;
			// Task parameters override the server-wide settings; each key falls back to the
			// settings value when absent.
			asyncStreamsEnabled = taskParams.GetValueOrDefault("AsyncStreamsEnabled", settings.RollUpAsyncStreamsEnabled);
			fileCachingEnabled = taskParams.GetValueOrDefault("FileCachingEnabled", settings.RollUpFileSystemCachingEnabledForPatches);

			// Defaults to 64 * 1024 = 65536 bytes per write block.
			writeBlockSize = taskParams.GetValueOrDefault("WriteBlockSize", 64 * 1024);
			useHighCompression = taskParams.GetValueOrDefault("UseHighCompression", settings.ConvertDataWithHighCompression && useConcurrency);
		}

		public void ConvertChain(InstanceEntry instanceEntry, SmallFileContainer smallFileContainer, bool useSFC = true)
		{
			using (var dataFile = new DataFileGen1(dataIndex, instanceEntry, cancellationTokenSource.Token)
			{
				AsyncStreamsEnabled = asyncStreamsEnabled,
				FileCachingEnabled = fileCachingEnabled,
				DisableSeeking = true,
				KeepPatchStreamPositionsInSync = true
			}
			)
			{
				bool successful = false;
				var ioMapEntries = new List<ChainLinkIOMap>(dataFile.Chain.Count());
				try
				{
					// The callback builds one IO map per link and returns that link's hash stream,
					// which the data file then reads the link through.
					dataFile.GetStreamsForAllLinksInChain((inputFile, inputStream) => AddChainLinkIOMap(ioMapEntries, inputFile, inputStream, smallFileContainer, useSFC));
					// Reversal changes only the order in which entries are drained and disposed;
					// the NextIOMap links set during the callback stay as they were.
					ioMapEntries.Reverse();

					FullyReadAllLinksInChain(ioMapEntries);

					// FullyReadAllLinksInChain returns early on cancellation, so success also
					// requires that no cancellation was requested.
					successful = !cancellationTokenSource.IsCancellationRequested;
				}
				catch (OperationCanceledException)
				{
					// Cancels the shared token source so other work using its token stops too; the
					// exception is swallowed and the chain is disposed as unsuccessful.
					cancellationTokenSource.Cancel();
				}
				catch (Exception e)
				{
					var fileName = instanceEntry.Thumbprint.GetFileNameOrDefault();
					var fileType = instanceEntry.IsPatch ? Properties.Resources.patch_file : Properties.Resources.base_file;
					// The error is logged with the link's kind and file name and rethrown, and the
					// finally block still discards the partial outputs.
					logger.Log(LogLevel.Error, e, "Unable to convert {0} {1}: {2}", fileType, fileName, e.Message);
					throw;
				}
				finally
				{
					// Runs on every path so that streams are released and unfinished outputs are
					// removed.
					DisposeChain(ioMapEntries, globalDataDir, successful);
				}
			}
		}

		/// <summary>
		/// Builds the per-link pipeline. The output side is a new-format file in the work
		/// directory, a compression stream writing into it, and a diff calculator feeding the
		/// compressor. The input side stacks proxy, byte-counter and hash streams over the raw link
		/// stream.
		/// </summary>
		private WrapperStream AddChainLinkIOMap(List<ChainLinkIOMap> ioMapEntries, DataFileGen1 inputFile, Stream inputStream, SmallFileContainer smallFileContainer, bool useSFC = true)
		{
			var item = new ChainLinkIOMap();

			// The SHA-256 of the input thumbprint's value is both the output's encryption key and
			// the key handed to the compression stream.
			var dataKeyHash = inputFile.Thumbprint.Value.ToSHA256Hash();

			item.InputFile = inputFile;
			var cancellationToken = cancellationTokenSource.Token;
			// The output is a small file only when the input is small, the chain has no binary
			// patches and useSFC is set. It starts with an empty thumbprint and a random GUID path
			// under the work directory.
			item.OutputFile = new DataFileGen3(
				workDir, dataKey, Thumbprint.Empty, (inputFile.IsSmallFile && !inputFile.BinaryPatchesInChain) && useSFC, CryptoStreamMode.Write, cancellationToken)
			{
				AsyncStreamsEnabled = asyncStreamsEnabled,
				Path = Formatting.CombinePath(workDir, Guid.NewGuid().ToString()),
				SmallFileContainer = smallFileContainer,
				CustomEncryptionKey = dataKeyHash,
				ChunkIndexStream = new MemoryStream()
			};

			var outputDataStream = item.OutputFile.GetDataStreamForWriting();
			var compressionStream = new ChunkedCompressionStreamGen3(outputDataStream, dataKeyHash, item.OutputFile.ChunkIndexStream, false, useHighCompression);
			IDiffWriter diffWriter = compressionStream;
			if (useConcurrency && asyncStreamsEnabled)
			{
				diffWriter = new AsyncDiffWriter(compressionStream, LongRunningTaskScheduler.Factory, cancellationToken);
			}

			// Example: with deltaBlockSize 1048576, a 5 MB patch is delta-blocked, while a patch
			// of exactly 1048576 bytes (not strictly larger) or any base file goes to
			// NonPatchingDiffCalculator.
			bool useDeltaBlocking = inputFile.Thumbprint.Size > deltaBlockSize && inputFile.IsPatch && !SSGlobals.Settings.ConvertPatchesAsBaseFiles;
			if (useDeltaBlocking)
			{
				item.DiffCalculator = new DeltaBlockingDiffCalculator(diffWriter, deltaBlockSize, writeBlockSize);

				// Links the previously added entry to this patch, so that entry's input bytes
				// become this patch's old data. Only delta-blocked links are ever targets, so a
				// NonPatchingDiffCalculator never receives old data.
				if (ioMapEntries.Count > 0)
				{
					ioMapEntries.Last().NextIOMap = item;
				}
			}
			else
			{
				item.DiffCalculator = new NonPatchingDiffCalculator(diffWriter, writeBlockSize);
			}

			// ReadFromInput is hooked in beneath the counter and hash streams, so it sees the raw
			// bytes of every read once.
			var inputProxyStream = new ProxyStream(inputStream, false)
			{
				OnRead = item.ReadFromInput
			};
			item.InputByteCounterStream = new ByteCounterStream(inputProxyStream, false)
			{
				OnProgress = updateProgressUsingDeltas,
			};

			var md5 = new EvpMd5();
			var sha256 = new EvpSha256();

			// MD5, configured with deltaBlockSize, and SHA-256 are computed together over the
			// counted input; the combined Hash becomes the output thumbprint.
			item.InputHashStream = new CompoundHashStream(
				md5, deltaBlockSize, false,
				sha256, item.InputByteCounterStream, false);

			ioMapEntries.Add(item);
			return item.InputHashStream;
		}

		/// <summary>
		/// Drains whatever the data file left unread in each link so every byte passes through the
		/// hashing and diffing streams, then assigns the output thumbprints.
		/// </summary>
		private void FullyReadAllLinksInChain(IEnumerable<ChainLinkIOMap> ioMapEntries)
		{
			foreach (var item in ioMapEntries)
			{
				var thumbprint = item.InputFile.Thumbprint;

				// Example: for a 10000-byte link of which 4000 bytes were already read, the
				// remaining 6000 bytes are copied to Stream.Null.
				var bytesLeftToRead = thumbprint.Size - item.InputByteCounterStream.BytesRead;
				if (bytesLeftToRead > 0)
				{
					item.InputHashStream.CopyTo(Stream.Null, bytesLeftToRead);
				}

				if (cancellationTokenSource.IsCancellationRequested)
				{
					// Returning here leaves this and every later output with an empty thumbprint,
					// which DisposeChain treats as failure.
					return;
				}

				var outputThumbprint = new Thumbprint(item.InputHashStream.Hash, deltaBlockSize, item.InputByteCounterStream.BytesRead);
				item.OutputFile.Thumbprint = outputThumbprint;

				if (item.NextIOMap != null)
				{
					// The next patch records the new thumbprint of the data it applies to.
					item.NextIOMap.OutputFile.PrePatchThumbprint = outputThumbprint;
				}
			}
		}

		/// <summary>
		/// Tears down each link on its own; errors from disposing streams and files are only
		/// logged, so the remaining links are still cleaned up.
		/// </summary>
		private void DisposeChain(IEnumerable<ChainLinkIOMap> ioMapEntries, string globalDir, bool successful)
		{
			foreach (var item in ioMapEntries)
			{
				try
				{
					item.InputHashStream?.Dispose();
				}
				catch (Exception e)
				{
					logger.LogWarn(e, "Error while disposing hash stream: {0}", e.Message);
				}

				var outputFile = item.OutputFile;
				// An empty thumbprint means the link was never fully read, so its output is
				// discarded even when the chain as a whole succeeded.
				bool storageSuccess = successful && !outputFile.Thumbprint.IsEmpty;
				try
				{
					// Set before the diff calculator and output file are disposed, so the flag is
					// already in place while they are being disposed.
					outputFile.AppendSmallFileOnDispose = storageSuccess;
					item.DiffCalculator?.Dispose();
				}
				catch (Exception e)
				{
					logger.LogWarn(e, "Error while disposing diff calculator: {0}", e.Message);
				}

				try
				{
					outputFile.Dispose();
				}
				catch (Exception e)
				{
					logger.LogWarn(e, "Error while disposing data file: {0}", e.Message);
				}

				if (!storageSuccess)
				{
					// Only outputs that are not small files are deleted from their work-directory
					// path.
					if (!outputFile.IsSmallFile)
					{
						Storage.DeleteFile(outputFile.Path, true);
					}
				}

				else
				{
					if (!outputFile.IsSmallFile)
					{
						var newFileName = outputFile.Thumbprint.GetFileName();

						var outputFilePath = Formatting.CombinePath(dataDir, newFileName);

						// The finished file moves from its GUID path in the work directory to its
						// thumbprint-derived name in the data directory.
						Storage.MoveFile(outputFile.Path, outputFilePath);
						// Base files, but not patches, also get a hard link in the global
						// directory when one is given.
						if (globalDir != null && !outputFile.IsPatch)
						{
							var globalFilePath = Formatting.CombinePath(globalDir, newFileName);
							Storage.FileSystem.CreateHardLink(outputFilePath, globalFilePath);
						}
					}

					// Recorded for small files too, mapping the input's old thumbprint to the new
					// one.
					dataIndex.AddToLegacyHashMap(item.InputFile.Thumbprint, outputFile.Thumbprint);
				}
			}
		}

		private class ChainLinkIOMap
		{
			internal IDiffCalculator DiffCalculator;
			internal ByteCounterStream InputByteCounterStream;

			internal DataFileGen1 InputFile;
			internal CompoundHashStream InputHashStream;
			internal ChainLinkIOMap NextIOMap;
			internal DataFileGen3 OutputFile;

			/// <summary>
			/// Each chunk read from the raw input goes to this link's calculator as new data and to
			/// the next link's calculator as old data. Once position reaches length, both are
			/// marked complete, either on the call that returns the last bytes or on a later
			/// zero-byte read.
			/// </summary>
			internal int ReadFromInput(Stream stream, byte[] buffer, int offset, int count)
			{
				int bytesRead = stream.Read(buffer, offset, count);

				if (bytesRead > 0)
				{
					DiffCalculator.WriteNewData(buffer, offset, bytesRead);
					NextIOMap?.DiffCalculator.WriteOldData(buffer, offset, bytesRead);
				}

				if (stream.Position >= stream.Length)
				{
					DiffCalculator.SignalNewDataComplete();
					NextIOMap?.DiffCalculator.SignalOldDataComplete();
				}

				return bytesRead;
			}
		}
	}
}
