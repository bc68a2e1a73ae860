/*
 * Verifies backup snapshots, checks a user key against account settings, patches an encrypted
 * index, works on legacy padding, and times hash and cipher throughput. For each backup folder,
 * VerifySnapshotImport first proves the key by decrypting the index header. It then reads every
 * index entry and checks each stored blob's CRC against the index. The set of verified thumbprints
 * spans all folders, so content seen twice is read only once. PatchIndex decrypts and decompresses
 * an index and a patch, applies the patch, and writes a recompressed, re-encrypted result. The
 * benchmark methods each run for about ten seconds and print bytes per second.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Indexing;
using Garmevan.StoragePlatform.StorageServer;
using Garmevan.StoragePlatform.StorageServer.SingleInstanceStorage;
using Renvinex.StoragePlatform.Indexing;
using Renvinex.Utilities;
using Renvinex.Utilities.Compression;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.Cryptography.OpenSSL;
using Renvinex.Utilities.FileSystem;
using Renvinex.Utilities.Patching;
using Renvinex.Utilities.Strings;
using Renvinex.Utilities.Streams;
using Index = Garmevan.StoragePlatform.Indexing.Index;
using BackupSet = Garmevan.StoragePlatform.StorageServer.BackupSet;

namespace Garmevan.StoragePlatform.StorageServerService
{
	/// <summary>
	/// Storage Platform storageserver proccess
	/// </summary>
	public partial class StorageServerService : SPService
	{
        /// <summary>
        /// Treats each direct subfolder of snapshotDir that holds an Index.dat as one backup set;
        /// folders without it are skipped and are not counted. It sets ExitCode to 1 when any set
        /// has a wrong key or a failed file, and logs a final pass or fail result.
        /// </summary>
        private void VerifySnapshotImport(string snapshotDir, string userKey)
        {
            if (snapshotDir.IsNullOrEmpty())
            {
                Console.WriteLine("AccountDir cannot be empty. Please specify a valid path to the snapshot, ie. -VerifySnapshot -AccountDir=\"C:\\path\"");
                return;
            }

            if (userKey.IsNullOrEmpty())
            {
                // With no key on the command line the key is prompted for; an empty reply ends the
                // run before any folder is touched.
                userKey = ReadKeySecurely();
                if (userKey.IsNullOrEmpty())
                {
                    Console.WriteLine("A valid encryption key is required");
                    return;
                }
            }

            var userKeyBytes = userKey.ToUtf8();

            var prefix = string.Empty;
            int checkedCount = 0, badCount = 0;

            var backups = Directory.GetDirectories(snapshotDir);
            // Shared by every backup set in the loop. A thumbprint is added only after a CRC
            // match, so content that failed is read again if another entry refers to it.
            var verified = new HashSet<Thumbprint>(Thumbprint.Comparer);
            var log = NLog.LogManager.GetCurrentClassLogger();

            for (var dirIndex = 0; dirIndex < backups.Length; dirIndex++)
            {
                // The prefix appears only when there are two or more sets, e.g. "Backup 2 of 3: ".
                if (backups.Length > 1) prefix = $"Backup {dirIndex + 1} of {backups.Length}: ";// Separate stats for each backup set
                var backup = backups[dirIndex];
                var indexFile = Formatting.CombinePath(backup, "Index.dat");
                if (!File.Exists(indexFile)) continue;

                log.Info("Checking {0}", backup);
                long progressTotal;
                Stopwatch progressTimer;

                // Check that the encryption key can decrypt the index (ie. is correct), otherwise abort
                try
                {
                    int signature;
                    using (var bs = Storage.ReadUncachedFile(indexFile).DecryptWithBlowfishCBC(userKeyBytes))
                        signature = bs.ReadInt32();

                    Renvinex.Utilities.Compression.Extensions.SignatureToFormat(signature);
                }
                catch
                {
                    log.Error("Could not decrypt index file. The encryption key might be invalid.");
                    ExitCode = 1;
                    checkedCount++;
                    badCount++;
                    continue;
                }

                long totalSize = 0;
                int badFiles = 0;
                long badSize = 0;
                int linkCount = 0, fileCount = 0, folderCount = 0, patchCount = 0, newCount = 0;
                long newCompressed = 0, newSize = 0;
                long patchLocal = 0, patchPrevious = 0, patchResult = 0, patchSize = 0;
                long logicalSize = 0;

                log.Info("Loading and sorting index entries");
                var entries = new List<BackupSet.BackupEntry>();
                var indexFileStream = Storage.ReadUncachedFile(indexFile);
                progressTotal = indexFileStream.Length;
                // The lambda below runs later, during reading. Copying prefix into a local pins
                // the value for this set.
                var localPrefix = prefix;

                // Counts decrypted bytes as they are read, and progress is shown against the
                // encrypted file length. The percentage is therefore approximate.
                var progressStream = new ByteCounterStream(indexFileStream.DecryptWithBlowfishCBC(userKeyBytes).Buffer(false, 65536), false) {
                    OnProgress = stream => Console.Title = $"{localPrefix}{stream.BytesRead.ToSizeString()} / {progressTotal.ToSizeString()} ({stream.BytesRead.AsPercentageOf(progressTotal).ToString("N1")}%)"
                };

                using (var indexStream = progressStream.Decompress(false).Buffer(false, 65536))
                {
                    // Entries are sorted into three kinds. Logical entries that are physical files
                    // are kept for verification, and their LocalSize adds to the byte total. Other
                    // logical entries count as links, and entries that are not logical count as
                    // folders.
                    foreach (var entry in Index.GetEntriesFromClientStream(indexStream).Select(metaEntry => metaEntry.Entry))
                    {
                        var logicalEntry = entry as LogicalFileEntry;
                        if (logicalEntry != null)
                        {
                            logicalSize += logicalEntry.Size;

                            if (logicalEntry is PhysicalFileEntry)
                            {
                                entries.Add(new BackupSet.BackupEntry(logicalEntry));
                                fileCount++;
                                totalSize += logicalEntry.LocalSize;
                            }
                            else
                            {
                                linkCount++;
                            }
                        }
                        else
                        {
                            folderCount++;
                        }
                    }
                }

                // Drops the list's spare capacity before the long verification pass. The sort uses
                // BackupEntry's own ordering.
                entries.TrimExcess();
                entries.Sort();

                var quantStr = fileCount.QuantStr("file");
                log.Info("Verifying {0} ({1})", quantStr, totalSize.ToSizeString());

                int remaining = fileCount;
                long progress = 0;
                var now = DateTime.UtcNow;
                progressTimer = Stopwatch.StartNew();

                // Only entries that are physical files were added above, so the type check inside
                // passes for each of them. Patch entries and new entries are tallied separately
                // for the summary.
                foreach (var entry in entries)
                {
                    log.Trace("Verifying {0}", entry.FileEntry);

                    var currentFile = entry.FileEntry as PhysicalFileEntry;
                    if (currentFile != null)
                    {
                        if (log.IsTraceEnabled)
                        {
                            log.Trace("Verifying {0} byte file with CRC {1:X8} and path hash {2}", entry.FileEntry.LocalSize, entry.FileEntry.LocalCrc, entry.FileEntry.PathHash.ToHex());
                        }
                        
                        var patchEntry = entry.FileEntry as PatchFileEntry;
                        if (patchEntry != null)
                        {
                            patchCount++;
                            patchLocal += patchEntry.LocalSize;
                            patchPrevious += patchEntry.PrePatchThumbprint.Size;
                            patchResult += entry.FileEntry.Size;
                            patchSize += patchEntry.PatchSize;
                        }
                        else
                        {
                            newCount++;
                            newSize += entry.FileEntry.Size;
                            newCompressed += entry.FileEntry.LocalSize;
                        }

                        // Blob names come from the entry's path hash, laid out as legacy bucket
                        // files inside the backup folder.
                        var fileName = Storage.GetLegacyBucketFileName(entry.FileEntry.PathHash, true);
                        try
                        {
                            var blobFile = Formatting.CombinePath(backup, fileName);
                            if (!verified.Contains(entry.FileEntry.Thumbprint))
                            {
                                var backupFileStream = Storage.ReadUncachedFile(blobFile);
                                // The CRC is taken over the decrypted bytes as stored, which are
                                // not decompressed, and is compared with LocalCrc. No data is
                                // kept, because the writer ends in Stream.Null.
                                using (var decryptStream = backupFileStream.DecryptWithBlowfishCBC(userKeyBytes))
                                {
                                    var nullStream = new CrcStream(Stream.Null, false);
                                    using (var outCrcStream = nullStream.AsyncWrite(false, entry.FileEntry.LocalSize))
                                    {
                                        var remainingStr = remaining.QuantStr("file");
                                        var oldPos = progress;
                                        // The callback always returns true, so the copy runs to
                                        // the end of the blob. The title is updated at most every
                                        // 500 ms. For example, with oldPos at 40 MB and 5 MB
                                        // copied, it shows 45 MB of totalSize.
                                        decryptStream.CopyTo(outCrcStream, long.MaxValue, (bytesCopied, bytesTotal) => {
                                            if (progressTimer.ElapsedMilliseconds >= 500)
                                            {
                                                var pos = oldPos + bytesCopied;
                                                Console.Title = $"{pos.ToSizeString()} / {totalSize.ToSizeString()} ({pos.AsPercentageOf(totalSize).ToString("N2")}%), {remainingStr} remaining";
                                                progressTimer.Restart();
                                            }
                                            return true;
                                        });
                                    }

                                    // Crc and BytesWritten are read after the using block has
                                    // closed the async writer, so they cover everything written
                                    // through it.
                                    progress += nullStream.BytesWritten;
                                    log.Trace("Verified {0} has CRC {1:x8}", fileName, nullStream.Crc);
                                    if (nullStream.Crc == entry.FileEntry.LocalCrc)
                                    {
                                        verified.Add(entry.FileEntry.Thumbprint);
                                    }
                                    else
                                    {
                                        log.Warn("CRC mismatch for {0}", entry.FileEntry);
                                        badFiles++;
                                        badSize += entry.FileEntry.LocalSize;
                                    }
                                }
                            }
                            else
                            {
                                // The content was already verified under this thumbprint, possibly
                                // in an earlier set. Its size is still added to progress so that
                                // the percentage reaches the total.
                                log.Debug("Discarding duplicate file {0}", entry.FileEntry);
                                progress += entry.FileEntry.LocalSize;
                            }
                        }
                        catch (Exception ex)
                        {
                            log.Warn(ex, $"Unable to verify {fileName}: {ex.Message}");
                            badFiles++;
                            badSize += entry.FileEntry.LocalSize;
                        }
                        remaining--;

                        // Drops the list's reference to the entry's data once it is processed, so
                        // that memory can be reclaimed while the loop goes on.
                        entry.FileEntry = null;
                    }
                }

                checkedCount++;

                var duration = DateTime.UtcNow - now;
                // The 0.02 ms floor keeps the division finite when the set has no files. For
                // example, 10 MB read in 2,000 ms gives 5 MB/s; duplicates count toward progress
                // but are not read.
                var durationMs = Math.Max(duration.TotalMilliseconds, 0.02);
                var speed = (long)(1000.0 * progress / durationMs);
                log.Info("Verified {0} in {1} ({2}/s)", quantStr, Dates.TimePeriod(duration), speed.ToSizeString());

                if (badFiles > 0)
                {
                    badCount++;
                    log.Warn("{0} ({1}) failed verification", badFiles.QuantStr("file"), badSize.ToSizeString());
                    ExitCode = 1;
                }

                if (newCount > 0)
                {
                    log.Info($"Total New: {newCount.QuantStr("file")}, {newSize.ToSizeString()} ({newCompressed.ToSizeString()} compressed)");
                }

                if (patchCount > 0)
                {
                    log.Info($"Total Patched: {patchCount.QuantStr("file")}, {patchPrevious.ToSizeString()} + {patchSize.ToSizeString()} ({patchLocal.ToSizeString()} compressed) --> {patchResult.ToSizeString()}");
                }
                
                // The total adds the four counts, e.g. 3 new + 2 patches + 4 folders + 1 link = 10
                // total.
                log.Info("Summary: {0} new + {1} + {2} + {3} = {4} total",
                    newCount.ToString("N0"),
                    patchCount.QuantStr("patch", "es"),
                    folderCount.QuantStr("folder"),
                    linkCount.QuantStr("link"),
                    (newCount + patchCount + folderCount + linkCount).ToString("N0"));
            }

            if (badCount > 0)
            {
                log.Error("Result: {0} of {1} snapshot(s) failed verification!", badCount.ToString(), checkedCount.ToString());
            }
            else
            {
                log.Info("Result: All {0} snapshot(s) verified successfully", checkedCount.ToString());
            }
        }
        
        /// <summary>
        /// Check the specified userKey against the reference imported in the Accout Settings file
        /// </summary>
        /// <param name="userKey">Key to test</param>
        /// <param name="accountDir">Top level account directory</param>
        /// <returns>User key bytes</returns>
        private static byte[] VerifyUserKey(string userKey, string accountDir)
        {
            // Returns null if the key is empty, accountDir is null or Settings.txt is missing. In
            // those cases no check is made.
            byte[] dataKey = null;

            if (!userKey.IsNullOrEmpty() && accountDir != null)
            {
                // User key specified, ensure it's valid. If we're verifying imported data, this is where we make sure it's the same as
                // the key the data was imported with so that users aren't erroneously made to believe that they need another backup
                var settingsFile = Formatting.CombinePath(accountDir, "Settings.txt");
                if (File.Exists(settingsFile))
                {
                    var accountSettings = new AccountSettings(settingsFile);
                    // The account name is the last path segment of accountDir. It is passed with
                    // the settings' fixed key and the UTF-8 key bytes to derive the data key.
                    var accountName = Path.GetFileName(accountDir);
                    bool imported;
                    if (!SPUtils.TryGetDataKey(accountSettings.FixedKey, accountName, userKey.ToUtf8(), out dataKey, out imported))
                    {
                        Console.WriteLine(Properties.Resources.Invalid_encryption_key);
                    }
                }
            }

            return dataKey;
        }

        /// <summary>
        /// Takes the specified index file and patches it with the specified patch file
        /// </summary>
        /// <param name="context">Context containg arguments for operation</param>
        private static void PatchIndex(CommandLineContext context, byte[] dataKey)
        {
            // The IndexFile, PatchFile and Output parameters are read directly. The index and the
            // patch are both AES-CBC encrypted with the same dataKey.
            var indexFile = context.Parameters["IndexFile"];
            var patchFile = context.Parameters["PatchFile"];
            var outFile = context.Parameters["Output"];

            var indexStreamIn = Storage.ReadUncachedFile(indexFile);
            var indexCrypt = indexStreamIn.AsyncRead(false).DecryptWithAesCBC(dataKey);

            Stopwatch timer = Stopwatch.StartNew();
            using (var hash = CryptoUtils.CreateMd5())
            {
                var ct = CancellationToken.None;
                var indexCompressed = indexCrypt.AsyncRead(false).Decompress(false);
                var patchCompressed = Storage.ReadUncachedFile(patchFile).AsyncRead(false).DecryptWithAesCBC(dataKey).Buffer(false, 65536).Decompress(false);

                // Combines the decompressed index and the decompressed patch into one readable
                // stream of the patched index. Its Length gives the total used for progress.
                var patchStream = BasePatchStream.GetResultingStream(indexCompressed, patchCompressed);
                var totalSize = patchStream.Length;
                var inStream = patchStream.AsyncRead(false);
                // The output chain runs through compression, then AES-CBC encryption, then the
                // file. Bytes written to outStream are therefore compressed before they are
                // encrypted.
                var outCrypt = Storage.CreateFile(outFile, 0).AsyncWrite(ct).EncryptWithAesCBC(dataKey);
                var outStream = outCrypt.AsyncWrite(ct).Compress();

                long bytesWritten;
                using (var counterStream = new ByteCounterStream(new SplitterStream(inStream, outStream), false))
                {
                    counterStream.OnProgress = s => Console.Title = $@"{s.BytesRead.ToSizeString()} of {totalSize.ToSizeString()} processed";
                    // Hashing drives the whole job. ComputeHash reads the patched data through the
                    // splitter, which is built with the output chain, and through the byte
                    // counter. The printed MD5 is of the patched, uncompressed index.
                    hash.ComputeHash(counterStream);
                    bytesWritten = counterStream.BytesRead;
                }

                var timerElapsed = timer.Elapsed;
                // Throughput is in bytes per second. For example, 50 MB in 2,000 ms gives 25 MB/s.
                var speed = 1000.0 * bytesWritten / timerElapsed.TotalMilliseconds;
                Console.WriteLine("Re-Encrypted and patched {0} in {1:N1}s ({2}/s)", bytesWritten.ToSizeStringTrimmed(), timerElapsed.TotalSeconds, ((long)speed).ToSizeStringTrimmed());
                Console.WriteLine("Resulting hash = " + hash.Hash.ToHex());
            }
        }

        /// <summary>
        /// Temporarily fixes padding errors on legacy files to enable decryption (emergency use only)
        /// </summary>
        /// <param name="dataKey">Data encryption key</param>
        /// <param name="accountDir">Top level account directory</param>
        private static void FixPadding(byte[] dataKey, string accountDir)
        {
            // The data index is opened only to find the data folder. Every file under that folder,
            // in all subfolders, is passed to FixLegacyPadding.
            using (var dataIndex = DataIndex.GetIndex(accountDir, dataKey, null))
            {
                var dataFolder = dataIndex.DataFolder;
                var files = Storage.FileSystem.GetEntries(dataFolder, ReturnDirectories.None, SearchOption.AllDirectories);

                foreach (var file in files)
                {
                    var fullPath = file.FullPath;
                    // Strips the folder and one separator character. For example, "D:\data\ab\cd"
                    // under "D:\data" gives "ab\cd".
                    var relativePath = fullPath.Substring(dataFolder.Length + 1);
                    FixLegacyPadding(dataKey, fullPath, relativePath);
                }
            }
        }
        
        private void BenchCrc()
        {
            BenchHashAlgorithm(CryptoUtils.CreateCrc32(), "CRC-32");
        }
        
        /// <summary>
        /// The stream is built with a ten-second span, and ComputeHash reads it until it ends.
        /// reader.Position then gives the bytes hashed.
        /// </summary>
        private static void BenchHashAlgorithm(HashAlgorithm hasher, string name)
        {
            Console.Write("Benchmarking {0} for 10 seconds. ", name);
            var reader = new FireHoseStream(TimeSpan.FromSeconds(10));
            var timer = Stopwatch.StartNew();
            hasher.ComputeHash(reader);
            var duration = timer.Elapsed;
            // The result is bytes per second, and dividing by 1024 twice gives MB/s. For example,
            // 2,147,483,648 bytes in 10,000 ms is 214,748,364.8 B/s, or 204.80 MB/s.
            var bytesPerSeconds = 1000.0 * reader.Position / duration.TotalMilliseconds;

            Console.WriteLine("Processed {0} in {1:N1}s ({2:N2} MB/s)",
                reader.Position.ToSizeStringTrimmed(), duration.TotalSeconds, bytesPerSeconds / 1024.0 / 1024.0);
        }

        private void BenchMd5()
        {
            BenchHashAlgorithm(CryptoUtils.CreateMd5(), "MD-5");
        }

        private void BenchSha1()
        {
            BenchHashAlgorithm(CryptoUtils.CreateSha1(), "SHA-1");
        }

        private void BenchSha256()
        {
            BenchHashAlgorithm(CryptoUtils.CreateSha256(), "SHA-256");
        }

        private static void BenchAESEncryption(CommandLineContext context)
        {
            Console.Write("Benchmarking AES encryption for 10 seconds. ");
            BenchAES(context, true);
        }

        private static void BenchAESDecryption(CommandLineContext context)
        {
            Console.Write("Benchmarking AES decryption for 10 seconds. ");
            BenchAES(context, false);
        }

        private static void BenchAES(CommandLineContext context, bool encrypt)
        {
            // A random 32-byte key selects AES-256, and the IV is 16 bytes, one AES block. Neither
            // is kept, since only speed is measured.
            var key = Renvinex.Utilities.Cryptography.Extensions.FillWithRandomData(new byte[32]);
            var IV = Renvinex.Utilities.Cryptography.Extensions.FillWithRandomData(new byte[16]);
            var buffer = new byte[65536];
            EvpCipher api;
            // GCM takes precedence when both the GCM and ECB parameters are set. CBC is used when
            // neither is set.
            if (context.IsParameterTrue("GCM"))
            {
                api = new EvpAesGcm();
                Console.WriteLine("Mode = GCM (Authenticated)");
            }
            else if (context.IsParameterTrue("ECB"))
            {
                api = new EvpAes(CipherMode.ECB);
                Console.WriteLine("Mode = ECB");
            }
            else
            {
                api = new EvpAes(CipherMode.CBC);
                Console.WriteLine("Mode = CBC");
            }

            using (var cipher = api.CreateTransform(key, IV, encrypt))
            {
                // The first block is transformed before the timer starts, so one-time setup in the
                // first call is not timed. The buffer is transformed in place, and its contents do
                // not matter.
                cipher.TransformBlock(buffer, 0, 65536, buffer, 0);
                var timer = Stopwatch.StartNew();
                long bytesTotal = 0;
                do
                {
                    // Adds the byte count TransformBlock returns for each 64 KB block. The loop
                    // stops at the first check after 10,000 ms, so the run is slightly longer.
                    bytesTotal += cipher.TransformBlock(buffer, 0, 65536, buffer, 0);
                } while (timer.ElapsedMilliseconds < 10000);

                var timerElapsed = timer.Elapsed;
                var speed = (long)(1000.0 * bytesTotal / timerElapsed.TotalMilliseconds);
                Console.WriteLine("Processed {0} in {1:N1}s ({2}/s)", bytesTotal.ToSizeStringTrimmed(), timerElapsed.TotalSeconds, speed.ToSizeStringTrimmed());
            }
        }

        private static void BenchBlowfishEncryption()
        {
            Console.WriteLine("Benchmarking blowfish encryption for 10 seconds");
            var reader = new FireHoseStream(TimeSpan.FromSeconds(12));
            var counter = new ByteCounterStream(Stream.Null, false);
            var stopwatch = Stopwatch.StartNew();
            // The 56-byte random key is Blowfish's largest key size. Bytes are counted after
            // encryption by the counter under the encryptor, so the total is of ciphertext.
            using (var encryptStream = counter.EncryptWithBlowfishCBC(Renvinex.Utilities.Cryptography.Extensions.FillWithRandomData(new byte[56])))
            {
                // The callback returns false once 10,000 ms have passed, and that ends the copy.
                // The source stream itself is given 12 seconds.
                reader.CopyTo(encryptStream, long.MaxValue, (c, t) => stopwatch.ElapsedMilliseconds < 10000);
            }
            var stopwatchTime = stopwatch.Elapsed;
            var bytesTotal = counter.BytesWritten;
            var speed = (long)(1000.0 * bytesTotal / stopwatchTime.TotalMilliseconds);
            Console.WriteLine("Encrypted {0} in {1:N1}s ({2}/s)", bytesTotal.ToSizeStringTrimmed(), stopwatchTime.TotalSeconds, speed.ToSizeStringTrimmed());
        }

        private static void BenchBlowfishDecryption()
        {
            Console.WriteLine("Benchmarking blowfish decryption for 10 seconds");
            var reader = new FireHoseStream(TimeSpan.FromSeconds(12));
            var stopwatch = Stopwatch.StartNew();
            using (var decryptStream = reader.DecryptWithBlowfishCBC(Renvinex.Utilities.Cryptography.Extensions.FillWithRandomData(new byte[56])))
            {
                decryptStream.CopyTo(Stream.Null, long.MaxValue, (c, t) => stopwatch.ElapsedMilliseconds < 10000);
            }
            var stopwatchTime = stopwatch.Elapsed;
            // Here bytes are counted on the input side, from the source stream's position.
            // Decryption output goes to Stream.Null.
            var bytesTotal = reader.Position;
            var speed = (long)(1000.0 * bytesTotal / stopwatchTime.TotalMilliseconds);
            Console.WriteLine("Decrypted {0} in {1:N1}s ({2}/s)", bytesTotal.ToSizeStringTrimmed(), stopwatchTime.TotalSeconds, speed.ToSizeStringTrimmed());
        }
    }
}
