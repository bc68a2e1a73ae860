/*
 * Offers three console tools that share one pattern: stream files in fixed-size blocks, hash or
 * compare each block, report progress in the console title every half second (or per interval) and
 * print a summary. DiffFile compares two files block by block at equal offsets and can count
 * distinct block contents with MD5. PatchFile hashes every block of File1 into a footprint table,
 * then walks File2 and writes a chunk-compressed patch in which matching blocks become parent
 * references and the rest are stored raw. BenchBackup logs in to a storage server, or to a null
 * stream, and pushes generated or file data as framed protocol messages to measure throughput.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.ServiceProcess;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.StorageServerProtocol;
using Garmevan.StoragePlatform.StorageServerProtocol.StorageServerProtocolSerialisation;
using Renvinex.Utilities;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Compression;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.FileSystem;
using Renvinex.Utilities.Streams;
using Renvinex.Utilities.Strings;
using Conversion = Renvinex.Utilities.Strings.Conversion;

namespace Garmevan.StoragePlatform.StorageServerService
{
    public partial class StorageServerService : SPService
    {
        /// <summary>
        /// Compares File1 and File2 in blocks of BlockSize bytes taken at the same offsets, so
        /// shifted data counts as changed. With Hash or HashBlocks set it also hashes blocks to
        /// count distinct contents in each file and the target blocks whose contents never occur in
        /// the source.
        /// </summary>
        private static void DiffFile(CommandLineContext context)
        {
            string file1 = context.Parameters["File1"];
            if (!File.Exists(file1))
            {
                Console.WriteLine("File not found: {0}", file1);
                return;
            }
            string file2 = context.Parameters["File2"];
            if (!File.Exists(file2))
            {
                Console.WriteLine("File not found: {0}", file2);
                return;
            }
            string blockSizeStr = context.Parameters["BlockSize"];
            int blockSize;
            if (!string.IsNullOrEmpty(blockSizeStr))
            {
                // A value that does not convert falls back to the same 32768-byte default used
                // when the parameter is absent.
                blockSize = Conversion.ToInt(blockSizeStr, 32768);
            }
            else
            {
                blockSize = 32768;
            }
            Console.WriteLine("Using a block size of {0}", ((long)blockSize).ToSizeStringTrimmed());
            bool calcHashes = context.IsParameterTrue("Hash") || context.IsParameterTrue("HashBlocks");

            var md5 = CryptoUtils.CreateMd5();

            // The sets compare hash arrays by content through HashComparer, so identical blocks
            // anywhere in a file are counted once.
            var uniqueSource = new HashSet<byte[]>(HashComparer.Instance);
            var uniqueTarget = new HashSet<byte[]>(HashComparer.Instance);
            int same = 0;
            long sameBytes = 0;
            int changed = 0;
            long changedBytes = 0;

            long uniqueSourceBytes = 0;
            long uniqueTargetBytes = 0;

            var updateTime = Stopwatch.StartNew();
            var buf1 = new byte[blockSize];
            var buf2 = new byte[blockSize];
            using (var f1 = Storage.ReadUncachedFile(file1).AsyncRead())
            using (var f2 = Storage.ReadUncachedFile(file2).AsyncRead())
            {
                long length1 = f1.Length;
                long length2 = f2.Length;

                // Progress and the final percentages are measured against the longer file, so
                // trailing bytes past the end of the shorter file still count.
                long maxLength = Math.Max(length1, length2);
                long progress = 0;

                for (;;)
                {
                    // ReadGreedy fills as much of the buffer as it can; at the end of the shorter
                    // file it returns 0 while the other file still returns data, which makes that
                    // block count as changed.
                    int readSize1 = f1.ReadGreedy(buf1);
                    int readSize2 = f2.ReadGreedy(buf2);

                    int readSize = Math.Max(readSize1, readSize2);
                    // The loop ends only once both files are exhausted.
                    if (readSize == 0)
                        break;

                    progress += readSize;

                    // Assume when the file sizes don't match, or the buffers don't match, then the block has changed.
                    // This may not be true for data which has been offset by +-N bytes (shifted data)
                    bool changedBlock = readSize1 != readSize2 || !buf1.ContentsEquals(0, buf2, 0, readSize);
                    // Short-circuit order matters: when the read sizes differ the buffer
                    // comparison is skipped, so stale bytes left in the shorter file's buffer are
                    // never compared.
                    if (changedBlock)
                    {
                        ++changed;
                        changedBytes += readSize;

                        if (calcHashes)
                        {
                            // A zero-length read means that file has already ended, so nothing is
                            // hashed for it and its unique count is unchanged.
                            if (readSize1 > 0)
                            {
                                byte[] hash = md5.ComputeHash(buf1, 0, readSize1);
                                if (uniqueSource.Add(hash))
                                {
                                    uniqueSourceBytes += readSize1;
                                }
                            }
                            if (readSize2 > 0)
                            {
                                byte[] hash = md5.ComputeHash(buf2, 0, readSize2);
                                if (uniqueTarget.Add(hash))
                                {
                                    uniqueTargetBytes += readSize2;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Identical blocks hash to the same value, so one hash is added to both
                        // sets and may count as new in either.
                        ++same;
                        sameBytes += readSize;
                        if (calcHashes)
                        {
                            byte[] hash = md5.ComputeHash(buf1, 0, readSize);
                            if (uniqueSource.Add(hash))
                            {
                                uniqueSourceBytes += readSize;
                            }

                            if (uniqueTarget.Add(hash))
                            {
                                uniqueTargetBytes += readSize;
                            }
                        }
                    }

                    if (updateTime.ElapsedMilliseconds >= 500)
                    {
                        Console.Title = string.Format("{0:N2}% Complete ({1} of {2}). Delta = {3:N2}%",
                            progress.AsPercentageOf(maxLength),
                            progress.ToSizeString(), maxLength.ToSizeString(),
                            changedBytes.AsPercentageOf(progress));


                        updateTime.Restart();
                    }
                }

                if (calcHashes)
                {
                    // Block counts use integer division and drop a trailing partial block: 100,000
                    // bytes at 32768 gives 3 blocks, although four reads took place.
                    Console.WriteLine(
                        "File 1 : {0:N0} blocks ({1} unique), {2} ({3} unique, {4:N2}%)",
                        length1 / blockSize, uniqueSource.Count,
                        length1.ToSizeString(), uniqueSourceBytes.ToSizeString(), uniqueSourceBytes.AsPercentageOf(length1));
                    Console.WriteLine(
                        "File 2 : {0:N0} blocks ({1} unique), {2} ({3} unique, {4:N2}%)",
                        length2 / blockSize, uniqueTarget.Count,
                        length2.ToSizeString(), uniqueTargetBytes.ToSizeString(), uniqueTargetBytes.AsPercentageOf(length2));
                    Console.WriteLine("Same   : {0:N0} blocks, {1} ({2:N2}%)", same, sameBytes.ToSizeString(), sameBytes.AsPercentageOf(maxLength));
                    Console.WriteLine("Delta  : {0:N0} blocks, {1} ({2:N2}%)", changed, changedBytes.ToSizeString(), changedBytes.AsPercentageOf(maxLength));
                    Console.Title = "Calculating unique delta blocks";
                    // After removing every hash also seen in the source, the target set holds only
                    // contents that File2 has and File1 lacks anywhere.
                    uniqueTarget.ExceptWith(uniqueSource);

                    // Each remaining hash is counted as a full block, so 5 unique blocks at 32768
                    // bytes report 163,840 bytes even if one was a shorter final block.
                    long uniqueDeltaBytes = uniqueTarget.Count * (long)blockSize;

                    Console.WriteLine("DeltaBB: {0:N0} blocks, {1} ({2:N2}%)", uniqueTarget.Count, uniqueDeltaBytes.ToSizeString(), uniqueDeltaBytes.AsPercentageOf(maxLength));
                }
                else
                {
                    Console.WriteLine("File 1: {0:N0} blocks, {1}", length1 / blockSize, length1.ToSizeString());
                    Console.WriteLine("File 2: {0:N0} blocks, {1}", length2 / blockSize, length2.ToSizeString());
                    Console.WriteLine("Same  : {0:N0} blocks, {1} ({2:N2}%)", same, sameBytes.ToSizeString(), sameBytes.AsPercentageOf(maxLength));
                    Console.WriteLine("Delta : {0:N0} blocks, {1} ({2:N2}%)", changed, changedBytes.ToSizeString(), changedBytes.AsPercentageOf(maxLength));
                }
            }
        }

        /// <summary>
        /// Writes to Target a patch that rebuilds File2 against File1. File1 is cut into BlockSize
        /// blocks, each summarised by a 16-byte MD5 footprint, and each File2 block either
        /// references File1 data or is stored raw. Consecutive references to contiguous File1 data
        /// are merged into one parent chunk.
        /// </summary>
        private static void PatchFile(CommandLineContext context)
        {
            string file1 = context.Parameters["File1"];
            if (!File.Exists(file1))
            {
                Console.WriteLine("File not found: {0}", file1);
                return;
            }
            string file2 = context.Parameters["File2"];
            if (!File.Exists(file2))
            {
                Console.WriteLine("File not found: {0}", file2);
                return;
            }
            string target = context.Parameters["Target"];
            if (target.IsNullOrEmpty())
            {
                Console.WriteLine("Target parameter is required");
                return;
            }

            string blockSizeStr = context.Parameters["BlockSize"];
            int blockSize = 32768;
            if (!string.IsNullOrEmpty(blockSizeStr))
            {
                blockSize = Conversion.ToInt(blockSizeStr, blockSize);
            }
            Console.WriteLine("Using a block size of {0}", ((long)blockSize).ToSizeStringTrimmed());
            string windowStr = context.Parameters["WindowBlocks"] ?? context.Parameters["Window"];
            // The default window covers 16 MiB of blocks, for example 16,777,216 / 32768 = 512
            // blocks.
            int windowSize = 16 * 1024 * 1024 / blockSize;
            if (!string.IsNullOrEmpty(windowStr))
            {
                windowSize = Conversion.ToInt(windowStr, windowSize);
            }

            Console.WriteLine("Using a window of {0} blocks ({1})", windowSize, (windowSize * (long)blockSize).ToSizeStringTrimmed());

            byte[] buf = new byte[blockSize];

            string keyString = context.Parameters["Key"];
            // Encryption is optional: a non-empty Key is turned into a 32-byte SHA-256 digest of
            // its UTF-8 text and passed to the compressor, otherwise null is passed.
            byte[] key = keyString.IsNullOrEmpty() ? null : keyString.ToUtf8().ToSHA256Hash();

            byte[] file1Footprints;
            int file1Blocks = 0;

            // The footprint cache name includes the block size, so footprints made with another
            // block size are never loaded, for example "data.bin.32768.fpf".
            string file1Cache = file1 + "." + Conversion.ToInvariantString(blockSize) + ".fpf";

            var allTime = Stopwatch.StartNew();
            var updateTime = Stopwatch.StartNew();
            long length1;
            using (var f1 = Storage.ReadUncachedFile(file1).AsyncRead())
            {
                length1 = f1.Length;

                // Rounds up so a trailing partial block gets a footprint: 100,000 bytes at 32768
                // gives (100,000 + 32,767) / 32768 = 4 blocks and a 64-byte table.
                int fileBlocks = (int)((length1 + blockSize - 1) / blockSize);
                file1Footprints = new byte[fileBlocks * 16];

                if (File.Exists(file1Cache))
                {
                    Console.WriteLine("Loading previously-saved footprints");
                    using (FileStream cacheFile = Storage.ReadFile(file1Cache, FileShare.ReadWrite))
                    {
                        // The cache is read into a table sized from the current File1 length, and
                        // every block is then treated as present.
                        cacheFile.ReadBuffer(file1Footprints);
                    }

                    file1Blocks = fileBlocks;
                }
                else
                {
                    Console.WriteLine("Calculating {0:N0} footprints ({1}) for File1 ({2})",
                        fileBlocks,
                        ((long)file1Footprints.Length).ToSizeStringTrimmed(),
                        length1.ToSizeString());
                    long progress = 0;

                    int readSize;
                    while ((readSize = f1.ReadGreedy(buf)) > 0)
                    {
                        // Each footprint is written straight into its 16-byte slot in the shared
                        // table, at index file1Blocks * 16.
                        Renvinex.Utilities.Cryptography.OpenSSL.EvpMd5.ComputeHashStatic(buf, 0, readSize, file1Footprints, file1Blocks * 16);

                        progress += readSize;
                        file1Blocks++;

                        if (updateTime.ElapsedMilliseconds >= 500)
                        {
                            Console.Title = string.Format("{0:N2}% Complete ({1} of {2}). {3:N0} Footprints.",
                                progress.AsPercentageOf(length1),
                                progress.ToSizeString(), length1.ToSizeString(), file1Blocks
                            );
                            updateTime.Restart();
                        }
                    }

                    allTime.Stop();

                    Console.WriteLine("Calculated footprints in {0} ({1}/s)",
                        allTime.Elapsed.TimePeriod(), ((long)(1000d * length1 / allTime.ElapsedMilliseconds)).ToSizeString());

                    Console.WriteLine("Saving footprints");
                    using (FileStream cacheFile = Storage.CreateFile(file1Cache))
                    {
                        cacheFile.Write(file1Footprints);
                    }
                }
            }

            // The window is capped at half of File1's blocks because the lookup map is seeded with
            // twice the window; with 10 blocks, a window of 512 drops to 5 and 10 footprints are
            // seeded.
            if (windowSize > file1Blocks / 2)
            {
                windowSize = file1Blocks / 2;
            }

            // Keys are the first 8 bytes of each footprint. Only the first windowSize * 2 blocks
            // of File1 are indexed, and on a duplicate key the earliest block index is kept.
            Dictionary<long, int> file1LookupMap = new Dictionary<long, int>(windowSize * 2);
            for (int i = 0; i < windowSize * 2; i++)
            {
                long file1Hash = BitConverter.ToInt64(file1Footprints, i * 16);
                if (!file1LookupMap.ContainsKey(file1Hash))
                {
                    file1LookupMap.Add(file1Hash, i);
                }
            }


            using (var f2 = Storage.ReadUncachedFile(file2).AsyncRead())
            {
                int sameOffset = 0;
                int shiftedForward = 0;
                int shiftedBackward = 0;
                int maxBackward = 0;
                int maxForward = 0;

                long f2Length = f2.Length;
                var patchFile = Storage.CreateUncachedFile(target);
                // The counter sits below the compressor, so BytesWritten reports the compressed,
                // possibly encrypted, patch size rather than the raw data size.
                var outputCountFile = new ByteCounterStream(patchFile.AsyncWrite(), false);
                using (var outputFile = outputCountFile.ChunkCompress(false, key, CompressionFormat.Auto))
                {
                    allTime.Restart();
                    var buffers = new byte[1][];
                    buffers[0] = new byte[16];
                    long file2Processed = 0;
                    int file2Blocks = 0;
                    // The current run starts as Raw so that the first referenced block opens a new
                    // run without flushing anything.
                    var lastAction = CompressionFormat.Raw;
                    int progressBlock = 0;
                    long progressStart = 0;
                    // progressStart is the File1 byte offset where the current reference run
                    // began, and progressBlock is the number of bytes in that run, despite its
                    // name.
                    long file1Offset = 0;
                    int bufferSize;
                    while ((bufferSize = f2.ReadGreedy(buf)) > 0)
                    {
                        file2Processed += bufferSize;

                        Renvinex.Utilities.Cryptography.OpenSSL.EvpMd5.ComputeHashStatic(buf, 0, bufferSize, buffers[0], 0);
                        int foundMatch = -1;
                        // File2 blocks beyond File1's block count never match, so they are always
                        // stored raw.
                        if (file2Blocks < file1Blocks)
                        {
                            int cmpPos = file2Blocks * 16;

                            // The block at the same index is tried first with a full 16-byte
                            // comparison; only on a miss is the 8-byte windowed map consulted.
                            if (buffers[0].ContentsEquals(0, file1Footprints, cmpPos, 16))
                            {
                                foundMatch = file2Blocks;
                            }
                            else
                            {
                                long fileSourceHash = BitConverter.ToInt64(buffers[0], 0);
                                if (!file1LookupMap.TryGetValue(fileSourceHash, out foundMatch))
                                {
                                    foundMatch = -1;
                                }
                            }
                        }


                        CompressionFormat action;
                        if (foundMatch < 0)
                        {
                            // New block 
                            action = CompressionFormat.Raw;
                        }
                        else if (foundMatch == file2Blocks)
                        {
                            ++sameOffset;
                            action = CompressionFormat.Reference;
                            file1Offset = foundMatch * (long)blockSize;
                        }
                        else
                        {
                            // A positive offset means the matching data lies later in File1 than
                            // in File2; maxBackward stores the backward distance as a positive
                            // count.
                            int blockOfs = foundMatch - file2Blocks;
                            if (blockOfs < 0)
                            {
                                ++shiftedBackward;
                                maxBackward = Math.Max(maxBackward, file2Blocks - foundMatch);
                            }
                            else
                            {
                                ++shiftedForward;
                                maxForward = Math.Max(maxForward, blockOfs);
                            }

                            action = CompressionFormat.ReferenceAtOffset;
                            file1Offset = foundMatch * (long)blockSize;
                        }

                        // A run is closed when the action changes or when a reference no longer
                        // continues contiguously. Example with 32768-byte blocks: File2 blocks 0
                        // and 1 match File1 blocks 0 and 1, so the second offset 32768 equals 0 +
                        // 32768 and the run grows to 65536 bytes. A later match at block 7 breaks
                        // the run.
                        if (action != lastAction || action != CompressionFormat.Raw && file1Offset != progressStart + progressBlock)
                        {
                            // Only reference runs are buffered; raw data has already been written
                            // block by block, so closing a Raw run writes nothing.
                            switch (lastAction)
                            {
                                case CompressionFormat.Reference:
                                    outputFile.WriteParentChunk(progressBlock);
                                    outputFile.ChunkIndex.Clear();
                                    break;
                                case CompressionFormat.ReferenceAtOffset:
                                    outputFile.WriteParentAtOffsetChunk(progressBlock, progressStart);
                                    outputFile.ChunkIndex.Clear();
                                    break;
                            }

                            lastAction = action;
                            progressBlock = 0;
                            progressStart = file1Offset;
                        }

                        switch (action)
                        {
                            case CompressionFormat.Raw:
                                // The map is advanced only when a block is stored raw. The entry
                                // for the block windowSize positions back is dropped, and the
                                // footprint of File1's same-index block is added, replacing any
                                // older index stored under that key.
                                int removeMapPos = file2Blocks - windowSize;
                                if (removeMapPos >= 0 && removeMapPos < file1Blocks)
                                {
                                    int removePos = removeMapPos * 16;
                                    long removeHash = BitConverter.ToInt64(file1Footprints, removePos);
                                    // Removal is by key, so whichever block currently holds that
                                    // 8-byte key loses its entry, even if it is a different block
                                    // with the same key.
                                    file1LookupMap.Remove(removeHash);
                                }

                                if (file2Blocks < file1Blocks)
                                {
                                    int pos = file2Blocks * 16;
                                    long footprintHash = BitConverter.ToInt64(file1Footprints, pos);
                                    file1LookupMap[footprintHash] = file2Blocks;
                                }

                                outputFile.Write(buf, 0, bufferSize);
                                outputFile.ChunkIndex.Clear();
                                break;
                            case CompressionFormat.Reference:
                                progressBlock += bufferSize;
                                break;
                            case CompressionFormat.ReferenceAtOffset:
                                progressBlock += bufferSize;
                                break;
                        }

                        ++file2Blocks;

                        if (updateTime.ElapsedMilliseconds >= 500)
                        {
                            long bytesWritten = outputCountFile.BytesWritten;
                            Console.Title = string.Format(
                                "{0:N2}% Complete ({1} of {2}). Patch = {3} ({4:N2}%). Lookup = {5:N0} hashes.",
                                file2Processed.AsPercentageOf(f2Length),
                                file2Processed.ToSizeString(), f2Length.ToSizeString(),
                                bytesWritten.ToSizeString(),
                                bytesWritten.AsPercentageOf(file2Processed),
                                file1LookupMap.Count
                            );
                            updateTime.Restart();
                        }
                    }

                    // The last run is flushed here because the loop only writes a run when the
                    // next block changes it; a trailing Raw run is already written.
                    switch (lastAction)
                    {
                        case CompressionFormat.Reference:
                            outputFile.WriteParentChunk(progressBlock);
                            break;
                        case CompressionFormat.ReferenceAtOffset:
                            outputFile.WriteParentAtOffsetChunk(progressBlock, progressStart);
                            break;
                    }
                }

                allTime.Stop();
                // Throughput is bytes per millisecond scaled to bytes per second: 200 MiB in 4,000
                // ms reports 50 MiB/s.
                Console.WriteLine("Processed {0} in {1} ({2}/s)",
                    f2Length.ToSizeString(), allTime.Elapsed.TimePeriod(),
                    ((long)(1000d * f2Length / allTime.ElapsedMilliseconds)).ToSizeString()
                );

                long deltaBytes = outputCountFile.BytesWritten;
                Console.WriteLine("File 1: {0}", length1.ToSizeString());
                Console.WriteLine("File 2: {0}", f2Length.ToSizeString());
                Console.WriteLine("Patch : {0} ({1:N2}% of file 2)", deltaBytes.ToSizeString(), deltaBytes.AsPercentageOf(f2Length));
                Console.WriteLine("Stats : {0} blocks at same offset, {1} backward ({2} blocks max), {3} forward ({4} blocks max)", sameOffset, shiftedBackward, maxBackward, shiftedForward, maxForward);
            }
        }

        /// <summary>
        /// Measures upload speed to a storage server (or to Stream.Null when Server is "Null") by
        /// logging in, starting a backup and streaming data messages until the source ends. Each
        /// message frame is a response byte, a 4-byte length counting the bytes after the first
        /// five, and a message-type byte.
        /// </summary>
        private static void BenchBackup(CommandLineContext context)
        {
            string server = context.Parameters["Server"];
            string hostname = server.RemovePortNumber();
            ushort port = server.GetPortNumber();
            // A server string without a port yields 0, so port 443 is used.
            if (port == 0)
                port = 443;

            string backupKey = context.Parameters["Key"];
            string accountGuid = context.Parameters["Account"];
            string accountPassword = context.Parameters["Password"];
            // A password is required unless Account is a GUID; with a GUID and no password, a
            // fixed placeholder password is substituted into the login text.
            if (!accountGuid.IsGuid())
            {
                if (accountPassword.IsNullOrEmpty())
                {
                    Console.WriteLine("A valid account password is required when the GUID is not specified");
                    return;
                }
            }

            int maxTime = Conversion.ToInt(context.Parameters["Time"], 60);
            int bufferSize = Conversion.ToInt(context.Parameters["BufferSize"], 64 * 1024);
            int progressTime = Conversion.ToInt(context.Parameters["ProgressInterval"], 1) * 1000;


            Console.WriteLine("Benchmarking backup for {0} seconds", maxTime);

            var sourceFiles = new FileInformation[1];

            // Every entry of sourceFiles is null here, so the sum is zero and the expected total
            // falls back to 100 MiB per benchmark second, for example 60 s gives 6,291,456,000
            // bytes.
            long bytesToSend = sourceFiles.Where(info => info != null).Sum(info => info.Size);
            if (bytesToSend == 0)
            {
                bytesToSend = maxTime * 100L * 1024 * 1024;
            }

            // Layout: byte 0 is the option, bytes 1 to 8 hold the bytes sent so far and bytes 9 to
            // 16 the expected total.
            byte[] fileInfoBeginMessage = new byte[17];
            fileInfoBeginMessage[0] = (byte)StorageServerOptions.NewTransaction;

            byte[][] dataChunkMessage = new byte[1][];
            // Each data frame uses 10 header bytes before the payload, so one buffer can be read
            // into at offset 10 and written as a whole without copying.
            dataChunkMessage[0] = new byte[10 + bufferSize];
            dataChunkMessage[0][0] = (byte)StorageServerResponse.Message;
            // [+1..4] = 4 byte integer message length
            dataChunkMessage[0][5] = (byte)MessageType.Data;
            // [+6..9] = 4 byte integer chunk length

            byte[] fileInfoContinueMessage = new byte[11];
            fileInfoContinueMessage[0] = (byte)StorageServerResponse.Message;
            ByteOrderConverter.ToBytes(fileInfoContinueMessage.Length - 5, fileInfoContinueMessage, 1);
            fileInfoContinueMessage[5] = (byte)MessageType.FileInfo;
            ByteOrderConverter.ToBytes(1, fileInfoContinueMessage, 6);

            // Layout: 5-byte header, FileStream type, the Begin state as a 4-byte integer at 6 to
            // 9, and a per-file 4-byte value at 10 to 13.
            byte[] fileStreamBeginMessage = new byte[14];
            fileStreamBeginMessage[0] = (byte)StorageServerResponse.Message;
            ByteOrderConverter.ToBytes(fileStreamBeginMessage.Length - 5, fileStreamBeginMessage, 1);
            fileStreamBeginMessage[5] = (byte)MessageType.FileStream;
            ByteOrderConverter.ToBytes((int)StreamState.Begin, fileStreamBeginMessage, 6);

            // The length field is 1 because only the state byte at index 5 follows the header. It
            // stays 0 for the per-file writes and is set to End only for the final frame.
            byte[] fileStreamEndMessage = new byte[6];
            fileStreamEndMessage[0] = (byte)StorageServerResponse.Message;
            ByteOrderConverter.ToBytes(1, fileStreamEndMessage, 1);
            fileStreamEndMessage[5] = 0;

            // The length field is 46, which covers the type, state and outcome bytes plus 43
            // description bytes at 8 to 50.
            byte[] fileStreamAbortMessage = new byte[51];
            fileStreamAbortMessage[0] = (byte)StorageServerResponse.Message;
            ByteOrderConverter.ToBytes(fileStreamAbortMessage.Length - 5, fileStreamAbortMessage, 1);
            fileStreamAbortMessage[5] = (byte)MessageType.FileStream;
            fileStreamAbortMessage[6] = (byte)StreamState.Abort;
            fileStreamAbortMessage[7] = (byte)TransactionOutcome.NotRequired;
            // [+8..50] = description

            Stream outputStream;
            if (server.SameText("Null"))
            {
                outputStream = Stream.Null;
            }
            else
            {
                // NoDelay is the inverse of the global Nagle setting, so with Nagle off, small
                // frames go out immediately.
                var connection = new TcpClient(hostname, port) {NoDelay = !Globals.BaseSettings.SocketNagleEnabled};
                outputStream = connection.GetStream();
                if (context.IsParameterTrue("UseSSL"))
                {
                    var ssl = new SslStream(outputStream, false, ServerCertificateHelper.OnServerCertificateValidation);
                    ssl.AuthenticateAsClient(server);
                    outputStream = ssl;
                }
                // Output is buffered in 64 KiB blocks whether or not TLS is used, so frames are
                // batched before reaching the socket.
                outputStream = outputStream.Buffer(false, 65536);
            }

            outputStream.WriteByte(62);

            string loginReq = @"<?xml version='1.0' encoding='utf-8' standalone='yes'?>
<request requestID='0' name='Backup request'>
    <user name='BenchBackup' key=""%key%"" password=""%password%"" groupname='Benchmark'/>
    <property name='assignedname' value='%AccountGuid%'/>
</request>
<app version='V6.3' producttype='SE' title='Garmevan Pro SE V6.3' brand='A5BP' servicepack='0' build='0'>
    <vminfo provider='Sun Microsystems Inc.' os='Windows XP' version='14.2-b01'/>
    <settings>
        <setting name='connection.timeout' value='600000' />
    </settings>
</app>".Replace("%key%", backupKey).Replace("%password%", accountPassword ?? "password").Replace("%AccountGuid%", accountGuid);

            // The length-prefixed login text is sent twice in a row.
            byte[] loginData = loginReq.ToUtf8();
            outputStream.WriteInt32(loginData.Length);
            outputStream.Write(loginData);
            outputStream.WriteInt32(loginData.Length);
            outputStream.Write(loginData);


            outputStream.WriteByte((byte)StorageServerOptions.Backup);
            // On Stream.Null, ReadByte returns -1, so this wait ends at once and the benchmark
            // runs without a server.
            while (outputStream.ReadByte() == 127 /* empty message */)
            {
            }

            outputStream.WriteByte((byte)StorageServerOptions.FDConnectQuery);

            var speedTime = Stopwatch.StartNew();
            var allTime = Stopwatch.StartNew();
            long totalBytesSent = 0;

            foreach (FileInformation info in sourceFiles)
            {
                ByteOrderConverter.ToBytes(totalBytesSent, fileInfoBeginMessage, 1);
                ByteOrderConverter.ToBytes(bytesToSend, fileInfoBeginMessage, 9);
                outputStream.Write(fileInfoBeginMessage);
                outputStream.Write(fileStreamEndMessage);

                // A null entry streams generated data for maxTime seconds instead of reading a
                // file, which is how the benchmark is bounded in time.
                Stream file = info != null
                    ? Storage.ReadUncachedFile(info.FullPath)
                    : new FireHoseStream(TimeSpan.FromSeconds(maxTime));
                ByteOrderConverter.ToBytes(1095650865, fileStreamBeginMessage, fileStreamBeginMessage.Length - 4);
                outputStream.Write(fileStreamBeginMessage);

                // output current file
                int lastRead = -1;
                // Data is read directly after the 10-byte header, so a read of up to bufferSize
                // bytes always fits in the frame.
                for (int read; (read = file.Read(dataChunkMessage[0], 10, bufferSize)) > 0;)
                {
                    totalBytesSent += read;
                    // Both length fields are rewritten only when the read size changes. A
                    // 65,536-byte read sets the chunk length to 65,536 and the message length to
                    // 65,541, and 65,546 bytes are written.
                    if (read != lastRead)
                    {
                        ByteOrderConverter.ToBytes(read, dataChunkMessage[0], 6);
                        ByteOrderConverter.ToBytes(5 + read, dataChunkMessage[0], 1);
                        lastRead = read;
                    }

                    outputStream.Write(dataChunkMessage[0], 0, 10 + read);

                    // At each progress interval, the begin-info frame is sent again with the
                    // updated sent count while the expected total at offset 9 is unchanged.
                    if (speedTime.ElapsedMilliseconds >= progressTime)
                    {
                        ByteOrderConverter.ToBytes(totalBytesSent, fileInfoBeginMessage, 1);
                        outputStream.Write(fileInfoBeginMessage);

                        Console.Title = string.Format("{0} in {1}",
                            totalBytesSent.ToSizeString(),
                            allTime.Elapsed.TimePeriod());

                        speedTime.Restart();
                    }
                }

                // Each source ends with the abort frame, whose outcome byte is
                // TransactionOutcome.NotRequired.
                outputStream.Write(fileStreamAbortMessage);
            }

            fileStreamEndMessage[5] = (byte)StreamState.End;
            outputStream.Write(fileStreamEndMessage);

            // Waiting for one reply byte before stopping the clock makes the measured time include
            // the server receiving and acknowledging the last data.
            outputStream.ReadByte();

            allTime.Stop();
            // Speed is total bytes scaled by 1000 over the elapsed milliseconds, for example 6 GiB
            // over 60,000 ms gives about 102 MiB/s.
            long speed = (long)(1000 * totalBytesSent / allTime.Elapsed.TotalMilliseconds);
            Console.WriteLine("Sent {0} in {1:N1}s ({2}/s)",
                totalBytesSent.ToSizeStringTrimmed(), allTime.Elapsed.TotalSeconds,
                speed.ToSizeStringTrimmed()
            );
            outputStream.Close();
        }
    }
}
