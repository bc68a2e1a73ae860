/*
 * Command-line tools for inspecting and exercising storage data: converting an account through a
 * queued conversion task, listing what changed between two backup indexes, benchmarking or running
 * compression, decompressing, applying a patch to a base file, and dumping a small-file container.
 * Each command reads its options from the CommandLineContext, prints a usage or error line and
 * returns early when a required option is missing or invalid. IndexDifference relies on GetKey to
 * find each index's encryption key and optional layout, and on GetIndexGuid for indexes that have
 * a layout. ConvertData changes process-wide state in SSGlobals (mirroring flag and data key
 * cache) before running its task.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Indexing;
using Garmevan.StoragePlatform.Indexing.Gen3;
using Garmevan.StoragePlatform.StorageServer;
using NLog;
using Renvinex.Utilities;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Compression;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.FileSystem;
using Renvinex.Utilities.Patching;
using Renvinex.Utilities.Streams;
using Renvinex.Utilities.Strings;
using static Renvinex.Utilities.Storage;
using Index = Garmevan.StoragePlatform.Indexing.Index;

namespace Garmevan.StoragePlatform.StorageServerService;

public partial class StorageServerService : SPService
{
    #region Other functions
    /// <summary>
    /// Runs a Gen2 ConvertData task against a hand-built task file rather than one taken from the
    /// queue. The task file is created in the task queue folder, filled with the account GUID, a
    /// fresh task ID and the initiator, and then handed to the task. On success the task's Dispose
    /// completes the file; on failure this method records the attempt and error in the file itself
    /// and moves it to the completed folder.
    /// </summary>
    private static void ConvertData(CommandLineContext context, string accountDir, byte[] dataKey)
    {
        if (context.IsParameterTrue("?") || context.IsParameterTrue("-help"))
        {
            Console.WriteLine("Dumps the contents of a backup index.");
            Console.WriteLine("Usage: ConvertData -AccountDir=accountDir -Key=encryptionKey");
            return;
        }

        if (accountDir.IsNullOrEmpty())
        {
            Console.WriteLine($"AccountDir required, e.g. -AccountDire={@"D:\Data\guid"}");
            return;
        }

        if (dataKey == null)
        {
            Console.WriteLine("Encryption key required, e.g. -Key=password");
            return;
        }

        string settingsPath = accountDir.CombinePath("Settings.txt");
        if (!FileSystem.FileExists(settingsPath))
        {
            Console.WriteLine($"{"Settings.txt"} could not be found in the specified AccountDir");
            return;
        }

        var accountSettings = new AccountSettings(settingsPath);
        var taskMessage = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string taskID = Guid.NewGuid().ToString();
        taskMessage["AccountGuid"] = accountSettings.AccountGuid;
        taskMessage["TaskID"] = taskID;
        taskMessage["InitiatedBy"] = "ConsoleConversion";
        string taskFilePath = Globals.BaseSettings.TaskQueuePath.CombinePath($"{taskID}.ConvertData");
        // CreateNew fails if the file already exists, but the name comes from a newly generated
        // GUID. The file is opened before the try block, so a failure to open it is not handled by
        // the catch below.
        var taskHandle = FileSystem.OpenFile(taskFilePath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read, FileOptions.WriteThrough | FileOptions.SequentialScan);
        var log = LogManager.GetCurrentClassLogger();
        try
        {
            SSGlobals.Settings.MirroringEnabled = false; // No mirroring. Console conversion is only for test dataset. Don't want to flood the replication server with already converted data.
            // The message is written as name-value lines joined into one line of UTF-8 text before
            // the task is constructed with this handle.
            taskHandle.Write(new Dictionary<string, string>(taskMessage).ToNameValueLines().ToSingleLine().ToUtf8());
            // Must be in place before Execute, and is keyed by the same account GUID written into
            // the task message.
            SSGlobals.DataKeyCache[accountSettings.AccountGuid] = dataKey; // the task takes the account's data key from the cache
            var convertTask = new StorageServer.Tasks.Gen2.ConvertData(taskHandle);
            convertTask.Execute();
            convertTask.Dispose(); // completes the task file and logs the task out of the account
        }
        catch (Exception ex)
        {
            log.Error(ex, "Conversion failed: " + ex.Message);
            // "Attempt" is never set earlier in this method, so the lookup falls back to 0 and the
            // stored attempt is always 1 here.
            int attempt = taskMessage.GetValueOrDefault("Attempt", 0) + 1;
            taskMessage["Attempt"] = attempt.ToInvariantString();
            taskMessage["Message"] = ex.Message;
            // The message is rewritten from the start and the file is cut at the new end, so no
            // bytes from the first write remain past the new text if it is shorter.
            taskHandle.Position = 0;
            taskHandle.Write(new Dictionary<string, string>(taskMessage).ToNameValueLines().ToSingleLine().ToUtf8());
            taskHandle.SetLength(taskHandle.Position);
            // The completed folder is created first so the rename has a target; the file is moved
            // while still open through its handle and only closed afterwards.
            FileSystem.CreateDirectory(Globals.BaseSettings.CompletedTaskPath);
            string completedTaskPath = Globals.BaseSettings.CompletedTaskPath.CombinePath($"{taskID}.ConvertData");
            FileSystem.RenameOpenFile(taskHandle.GetHandleSafely(), taskFilePath, completedTaskPath, false);
            taskHandle.Close();
        }
    }

    /// <summary>
    /// Prints every file that the newer index needs relative to the older one: an entry with an
    /// empty OldFile is a full file, otherwise the new file is a patch against the listed base.
    /// Both indexes use the same password, but each gets its own key and layout from GetKey because
    /// they may sit in different folders and belong to different backup generations.
    /// </summary>
    private static void IndexDifference(CommandLineContext context)
    {
        if (context.IsParameterTrue("?") || context.IsParameterTrue("-help"))
        {
            Console.WriteLine("Lists new and patch files in the new backup index.");
            Console.WriteLine("Usage: IndexDiff -OldFile=pathToOlderIndex -NewFile=pathToNewerIndex -Key=encryptionKey [P|Page|Paged]");
            return;
        }

        string olderIndexPath = context.Parameters["OldFile"];
        FileInformation olderIndexEntry = FileSystem.GetEntry(olderIndexPath);

        if (olderIndexEntry == null)
        {
            Console.WriteLine(@"Path to older Backup Index file required, e.g. -OldFile=D:\\backupDate1\guid1.index");
            return;
        }

        string newerIndexPath = context.Parameters["NewFile"];
        FileInformation newerIndexEntry = FileSystem.GetEntry(newerIndexPath);

        if (newerIndexEntry == null)
        {
            Console.WriteLine(@"Path to older Backup Index file required, e.g. -NewFile=D:\\backupDate2\guid2.index");
            return;
        }

        string encryptionKeyString = context.Parameters["Key"];
        if (encryptionKeyString.IsNullOrEmpty())
        {
            Console.WriteLine("Encryption key required, e.g. -Key=password");
            return;
        }

        bool? caseSensitive = null;
        if (!context.Parameters["CaseSensitive"].IsNullOrEmpty())
        {
            // Overriding automatic detection let's us cover the case where the root index is empty
            if (!bool.TryParse(context.Parameters["CaseSensitive"], out bool caseSensitiveValue))
            {
                Console.WriteLine("CaseSensitive should be either true or false");
                return;
            }
            caseSensitive = caseSensitiveValue;
        }

        // When running in diag mode it might be helpful to stop punting messages on a page feed
        bool pagedOutput = context.IsParameterTrue("P") || context.IsParameterTrue("Page") || context.IsParameterTrue("Paged");
        int pagedLineCount = 0;
        Console.WriteLine("Differences:");
        // GetKey returns null when it finds neither a layout nor usable account settings; that
        // null key is passed on to GetStreamForClientFile unchanged.
        byte[] newKey = GetKey(newerIndexPath, encryptionKeyString.ToUtf8(), out var newLayout);
        byte[] oldKey = GetKey(olderIndexPath, encryptionKeyString.ToUtf8(), out var oldLayout);
        // Indexes without a layout get Guid.Empty; for those with one, GetIndexGuid throws on a
        // badly named file and nothing here catches it.
        Guid newIndexGuid = newLayout != null ? GetIndexGuid(newerIndexEntry.Name) : Guid.Empty;
        Guid oldIndexGuid = oldLayout != null ? GetIndexGuid(olderIndexEntry.Name) : Guid.Empty;
        using Stream oldIndexStream = Index.GetStreamForClientFile(olderIndexPath, oldKey);
        using Stream newIndexStream = Index.GetStreamForClientFile(newerIndexPath, newKey);
        // Timing is skipped in paged mode, since waiting for Enter would be counted; the null
        // stopwatch is only touched in the non-paged branch below.
        Stopwatch stopwatch = pagedOutput ? null : Stopwatch.StartNew();
        int differenceCount = 0;
        foreach (var difference in IndexDiff.GetDifference(newIndexStream, newLayout, newIndexGuid, oldIndexStream, oldLayout, oldIndexGuid, caseSensitive))
        {
            // The check runs before each difference is printed and only trips once the count
            // exceeds 50, so a page holds 51 or 52 lines. For example, after 50 lines a patch
            // entry adds 2, giving 52, and the pause comes before the next entry.
            if (pagedOutput && pagedLineCount > 50)
            {
                Console.WriteLine("Press <Enter> for next page...");
                Console.ReadLine();
                pagedLineCount = 0;
            }

            if (difference.OldFile.IsEmpty)
            {
                Console.WriteLine("- Full file: {0}", difference.NewFile);
                pagedLineCount++;
            }
            else
            {
                Console.WriteLine("- Patch file {0}", difference.NewFile);
                Console.WriteLine("   with base {0}", difference.OldFile);
                pagedLineCount += 2;
            }

            differenceCount++;
        }

        if (!pagedOutput)
        {
            stopwatch.Stop();
            Console.WriteLine("Found {0} to process for RollUp, in {1:N1}s ({2})", differenceCount.QuantStr("difference"), stopwatch.Elapsed.TotalSeconds, stopwatch.Elapsed);
        }
        else
        {
            Console.WriteLine("Found {0} to process for RollUp", differenceCount.QuantStr("difference"));
        }
    }

    /// <summary>
    /// Throws ArgumentException rather than returning Guid.Empty, so a layout-based index whose
    /// file name carries no valid GUID stops the comparison.
    /// </summary>
    private static Guid GetIndexGuid(string path)
    {
        if (!Formatting.TryGetIndexGuidFromFilePath(path, out var indexGuid))
        {
            throw new ArgumentException("File name is not a valid Gen-3 backup index name: " + path);
        }

        return indexGuid;
    }

    /// <summary>
    /// Tries two ways to get the data key for an index. If the index folder holds a .layout file,
    /// the first one found is opened with the SHA-256 hash of the user key, and the key comes from
    /// its key table. Otherwise the folder's parent is taken as the account folder: its
    /// Settings.txt and GUID name feed SPUtils.TryGetDataKey. Returns null when neither works;
    /// layout is non-null only on the first path.
    /// </summary>
    private static byte[] GetKey(string indexPath, byte[] userKey, out BackupLayout layout)
    {
        // Assigned up front so the out parameter is set on every return path, including both null
        // returns.
        layout = null; // A backup from before gen 3, so no layout
        string containingFolder = Path.GetDirectoryName(indexPath);
        FileInformation layoutFile = FileSystem.GetEntries(containingFolder).FirstOrDefault(file => file.ExtensionIs(".layout"));
        if (layoutFile != null)
        {
            string layoutPath = layoutFile.FullPath;
            layout = new BackupLayout(layoutPath, new[] { userKey.ToSHA256Hash() });
            return layout.KeyTable.Key;
        }

        // Not a gen 3 backup set, but pre-gen 3
        string containingFolderParent = Path.GetDirectoryName(containingFolder);
        string settingsPath = containingFolderParent.CombinePath("Settings.txt");
        if (File.Exists(settingsPath))
        {
            var accountSettings = new AccountSettings(settingsPath);
            string accountGuid = Path.GetFileName(containingFolderParent) ?? string.Empty;
            // The folder name may carry a suffix after the GUID. For example, a 39-character name
            // made of a 36-character GUID plus "_ss" is cut back to its first 36 characters, the
            // length of a hyphenated GUID, and checked again.
            if (!accountGuid.IsGuid())
            {
                if (accountGuid.Length > 36) // Possibly because of a "_ss" extension, try again
                {
                    accountGuid = accountGuid.Remove(36);
                }

                if (!accountGuid.IsGuid())
                {
                    Console.WriteLine($"The account directory must be (or start with) a valid GUID");
                    return null;
                }
            }

            if (SPUtils.TryGetDataKey(accountSettings.FixedKey, accountGuid, userKey, out byte[] key, out bool cryptoInfoAvailable))
            {
                return key;
            }
        }

        return null;
    }

    /// <summary>
    /// Measures compression throughput without disk output. The input is a FireHoseStream built
    /// from the run time and a single chunk; the output chain is a byte counter over Stream.Null,
    /// optionally wrapped for async writes, with the compressor outermost, so the counter sees only
    /// compressed bytes.
    /// </summary>
    private void BenchCompression(CommandLineContext context)
    {
        if (!Enum.TryParse(context.Parameters["Format"], true, out CompressionFormat format))
        {
            Console.WriteLine("Valid compression algorithm required, eg -Format=Chunked,Lz4");
            return;
        }

        int threadCount = Environment.ProcessorCount;
        if (context.Parameters.ContainsKey("Threads"))
        {
            threadCount = context.Parameters["Threads"].ToInt();
        }

        int chunkSize = 65536;
        if (context.Parameters.ContainsKey("ChunkSize"))
        {
            chunkSize = context.Parameters["ChunkSize"].ToInt();
        }

        // With no Input option the chunk stays all zeros. With a file path only the first
        // chunkSize bytes are read, and if the file is shorter the rest of the chunk keeps its
        // zero bytes.
        byte[] chunk = new byte[chunkSize];
        string inputParam = context.Parameters["Input"];
        if (!inputParam.IsNullOrEmpty())
        {
            if (inputParam.SameText("Random"))
            {
                chunk.FillWithRandomData();
            }
            else
            {
                using (var cacheFile = ReadUncachedFile(inputParam))
                {
                    cacheFile.ReadGreedy(chunk, 0, chunk.Length);
                }
            }
        }

        int runtimeSeconds = 10;
        if (context.Parameters.ContainsKey("Time"))
        {
            runtimeSeconds = context.Parameters["Time"].ToInt();
        }

        var chunkStream = new FireHoseStream(TimeSpan.FromSeconds(runtimeSeconds), chunk);
        Stream input = chunkStream;
        if (context.IsParameterTrue("AsyncRead"))
        {
            input = input.AsyncRead();
        }

        var outputCounter = new ByteCounterStream(Stream.Null);
        Stream output = outputCounter;
        if (context.IsParameterTrue("AsyncWrite"))
        {
            output = output.AsyncWrite();
        }
        output = output.Compress(false, format);
        if (output is ChunkedCompressionStreamGen1 chunkedOutput)
        {
            chunkedOutput.ThreadCount = threadCount;
            chunkedOutput.ChunkSize = chunkSize;
        }
        else
        {
            // Non-chunked formats compress on one thread, so the count is reset to make the
            // message below accurate.
            threadCount = 1;
        }

        Console.WriteLine("Benchmarking compression for {0} seconds using {1}", runtimeSeconds, threadCount.QuantStr("thread"));
        var sw = Stopwatch.StartNew();
        using (input)
        using (output)
        {
            input.CopyTo(output, null);
        }

        sw.Stop();
        // The byte count comes from the FireHoseStream itself, since input may be an async wrapper
        // around it.
        long inputBytes = chunkStream.Position;
        long outputBytes = outputCounter.BytesWritten;
        Console.WriteLine("Compressed from {0} to {1} in {2} ({3}/s)",
            inputBytes.ToSizeString(),
            outputBytes.ToSizeString(),
            sw.Elapsed.TimePeriod(),
            ((long)(1000f * inputBytes / sw.ElapsedMilliseconds)).ToSizeString());
    }

    /// <summary>
    /// Compresses one file to another in the chosen format. The Cached flag picks cached or
    /// uncached file access for both source and target, and optional async wrappers go between the
    /// files and the compressor. Options specific to chunked compression apply only when the
    /// compressor is a ChunkedCompressionStreamGen1.
    /// </summary>
    private void Compress(CommandLineContext context)
    {
        string inputPath = context.Parameters["Input"];
        if (!File.Exists(inputPath))
        {
            Console.WriteLine("Valid file required, eg -Input=abc.txt");
            return;
        }

        string outputPath = context.Parameters["Output"];
        if (string.IsNullOrEmpty(outputPath))
        {
            Console.WriteLine("Valid output file required, eg -Output=MyResultingFile.zlib");
            return;
        }

        if (!Enum.TryParse(context.Parameters["Format"], true, out CompressionFormat format))
        {
            Console.WriteLine("Valid compression algorithm required, eg -Format=Chunked,Lz4");
            return;
        }

        bool cached = context.IsParameterTrue("Cached");
        var sourceFile = !cached ? ReadUncachedFile(inputPath) : ReadFile(inputPath, FileShare.ReadWrite);
        // Taken before any wrapping, from the file itself, for the size report and the progress
        // total.
        long originalLength = sourceFile.Length;
        Stream source = sourceFile;
        if (context.IsParameterTrue("AsyncRead"))
        {
            source = source.AsyncRead();
        }

        var targetFile = cached ? CreateFile(outputPath) : CreateUncachedFile(outputPath);
        Stream target = targetFile;
        if (context.IsParameterTrue("AsyncWrite"))
        {
            target = target.AsyncWrite();
        }

        target = target.Compress(false, format);
        if (target is ChunkedCompressionStreamGen1 chunkedOutput)
        {
            if (context.Parameters.ContainsKey("Threads"))
            {
                chunkedOutput.ThreadCount = context.Parameters["Threads"].ToInt();
            }

            // Printed after Threads is applied but before ChunkSize, so it reflects the requested
            // thread count.
            Console.WriteLine($"Using {chunkedOutput.GetActualThreadCount().QuantStr("compression thread")}");

            if (context.Parameters.ContainsKey("ChunkSize"))
            {
                chunkedOutput.ChunkSize = context.Parameters["ChunkSize"].ToInt();
            }
        }

        var sw = Stopwatch.StartNew();
        var progressStopwatch = Stopwatch.StartNew();
        using (source)
        using (target)
        {
            // The callback updates the console title at most once every 500 ms; for example, 250
            // MB copied of 1,000 MB shows "25.00% complete". It returns true on every call.
            source.CopyTo(target, sourceFile.Length, (bytesCopiedSoFar, bytesTotal) =>
            {
                if (bytesTotal > 0 && progressStopwatch.ElapsedMilliseconds >= 500)
                {
                    double percent = bytesCopiedSoFar * 100f / bytesTotal;
                    Console.Title = $"{percent:N2}% complete";
                    progressStopwatch.Restart();
                }
                return true;
            });
        }

        sw.Stop();
        // Read from the file system after the using block has disposed the streams, so all
        // compressed data has been flushed before the size is taken.
        long compressedBytes = FileSystem.GetEntry(outputPath).Size;
        Console.WriteLine("Compressed from {0} to {1} in {2} ({3}/s)",
            originalLength.ToSizeString(),
            compressedBytes.ToSizeString(),
            sw.Elapsed.TimePeriod(),
            ((long)(1000f * originalLength / sw.ElapsedMilliseconds)).ToSizeString());
    }

    /// <summary>
    /// Decompresses one file into another. Unlike Compress, no format option is passed to
    /// Decompress, and the decompressed stream is buffered before being copied to the output.
    /// </summary>
    private static void Decompress(CommandLineContext context)
    {
        string inputPath = context.Parameters["Input"];
        if (!File.Exists(inputPath))
        {
            Console.WriteLine("Valid file required, eg -Input=a0101010101.cache");
            return;
        }

        string outputPath = context.Parameters["Output"];
        if (string.IsNullOrEmpty(outputPath))
        {
            Console.WriteLine("Valid output file required, eg -Output=MyResultingFile.zip");
            return;
        }

        using (var outputFile = CreateUncachedFile(outputPath))
        using (var cacheStream = ReadUncachedFile(inputPath).Decompress().Buffer())
        {
            cacheStream.CopyTo(outputFile);
        }
    }

    /// <summary>
    /// Rebuilds a file from a base and a patch and writes the result to Output. Either input can be
    /// decompressed first when its flag is set, and BasePatchStream.GetResultingStream combines the
    /// two into the patched content.
    /// </summary>
    private static void ApplyPatch(CommandLineContext context)
    {
        string basePath = context.Parameters["Base"];
        if (!File.Exists(basePath))
        {
            Console.WriteLine("Valid base file required, eg -Base=a0101010101.base");
            return;
        }

        string patchPath = context.Parameters["Patch"];
        if (!File.Exists(patchPath))
        {
            Console.WriteLine("Valid patch file required, eg -Patch=a0101010101.patch");
            return;
        }

        string outputPath = context.Parameters["Output"];
        if (string.IsNullOrEmpty(outputPath))
        {
            Console.WriteLine("Valid output file required, eg -Output=MyResultingFile.zip");
            return;
        }

        Stream baseStream = ReadUncachedFile(basePath);
        if (context.IsParameterTrue("BaseIsCompressed"))
        {
            baseStream = baseStream.Decompress();
        }

        Stream patchStream = ReadUncachedFile(patchPath);
        if (context.IsParameterTrue("PatchIsCompressed"))
        {
            patchStream = patchStream.Decompress();
        }

        using (var patchedFile = CreateUncachedFile(outputPath))
        using (var result = BasePatchStream.GetResultingStream(baseStream, patchStream))
        {
            result.CopyTo(patchedFile);
        }
    }

    /// <summary>
    /// Lists the entries of the account's small-file container and prints size statistics. Returns
    /// true when parameters or data are bad, meaning the service should not start, and false after
    /// a complete pass. Each segment starts with a version byte that decides how the entry name is
    /// read; every non-zero version is followed by a 64-bit size that is counted toward the totals.
    /// </summary>
    private static bool DumpSmallFiles(CommandLineContext context, string accountDir)
    {
        if (accountDir is null || !Directory.Exists(accountDir))
        {
            Console.WriteLine($"A valid account folder is required");
            return true; // bad parameters, don't start the service
        }

        bool verbose = context.IsParameterTrue("V") || context.IsParameterTrue("Verbose");
        string fileFilter = context.Parameters["file"];
        // An empty -file value still counts as a filter and matches every entry, while a missing
        // one leaves only the verbose setting to decide what is shown.
        bool haveFilter = fileFilter != null;
        Console.WriteLine("Small file container contents:");
        if (haveFilter || verbose)
        {
            Console.WriteLine("{0,15} | Version | {1,12} | Name", "Start", "Length");
            Console.WriteLine("---------------------------------------------------------------");
        }

        string dataFolder = accountDir.CombinePath("Data");
        // Positions and progress are read from the raw container stream, not from the
        // SegmentStream wrapped around it.
        var containerStream = new StorageServer.SingleInstanceStorage.SmallFileContainer(dataFolder, FileAccess.Read).Stream;
        long fileCount = 0;
        long totalFileSize = 0;
        using (var container = new SegmentStream(containerStream, SegmentHeaderFormat.OneByteVersion8BytesLength, false)) // the terminator record doesn't have a length field so we can't trust length processing
        {
            while (container.MoveToNextSegment())
            {
                // The header format carries an 8-byte length, so stepping back 8 bytes from the
                // position after MoveToNextSegment gives the offset shown in the Start column.
                long containerOffset =  containerStream.Position - 8;
                int version = container.ReadByte();
                string name;
                switch (version)
                {
                    // ReadByte returns -1 at the end of the stream, so a segment with no version
                    // byte ends the dump early.
                    case -1:
                        Console.WriteLine("Version = -1");
                        return true; // end of data prematurely, don't start the service.
                    case 0:
                        name = "{empty}";
                        break;
                    case 1:
                        // Version 1 names are stored as bytes in a segment with a one-byte length
                        // and turned into a bucket file name.
                        byte[] bucketFileNameBytes = container.ReadBytes(SegmentHeaderFormat.OneByteLength);
                        name = Storage.GetBucketFileName(bucketFileNameBytes);
                        break;
                    case 2:
                        name = container.ReadString(); // The entry name is written as a segment
                        break;
                    case 255:
                        name = string.Empty; // all information has been lost
                        break;
                    default:
                        Console.WriteLine("Invalid segment version number: " + version);
                        return true; // bad data
                }

                // Version 0 entries have no size field; the container length is only shown in the
                // Length column and is neither counted nor added to the totals.
                long segmentEnd = container.Length; // assume no data
                if (version != 0)
                {
                    fileCount++;
                    segmentEnd = container.ReadInt64();
                    totalFileSize += segmentEnd;
                }

                bool showThis = verbose;
                if (haveFilter)
                {
                    // Matching is a case-insensitive prefix test; for example, -file=ab matches
                    // "ABC.dat". Verbose mode shows every entry whether or not it matches.
                    if (fileFilter.IsNullOrEmpty() || name.StartsWith(fileFilter, StringComparison.OrdinalIgnoreCase))
                    {
                        showThis = true; // this entry matches the filter
                    }
                }

                if (showThis)
                {
                    Console.WriteLine("{0,15:N0} |    {1}    | {2,12:N0} | {3}", containerOffset, version, segmentEnd, name);
                }

                // Also fires while fileCount stays at a multiple of 1000, including 0, so runs of
                // empty entries update the title on every segment.
                if (fileCount % 1000 == 0)
                {
                    Console.Title = (containerStream.Position.AsPercentageOf(containerStream.Length).ToString("N2") + "% complete");
                }
            }
        }

        // Guards the average-size division. Overhead is the share of the container not taken by
        // file data; for example, a 1,000 MB container holding 800 MB of files shows 20.0% (200
        // MB).
        if (fileCount > 0)
        {
            long totalContainerSize = FileSystem.GetEntry(dataFolder.CombinePath("SmallFiles.A5Files")).Size;
            Console.WriteLine("");
            Console.WriteLine(
                "Stats: {0} files, avg size {1}, total file size {2}, container size {3}, overhead {4}% ({5})",
                fileCount.ToString("N0"),
                (totalFileSize / fileCount).ToSizeString(),
                totalFileSize.ToSizeString(),
                totalContainerSize.ToSizeString(),
                (totalContainerSize - totalFileSize).AsPercentageOf(totalContainerSize).ToString("N1"),
                (totalContainerSize - totalFileSize).ToSizeString());
        }

        return false;
    }
    #endregion
}
