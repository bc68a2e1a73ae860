/*
 * Console maintenance commands for the storage service, each self-contained and reporting on the
 * console rather than returning data. A disk benchmark times a write pass and then a read pass on
 * a temporary file. Other commands prune empty folder trees, mirror a tree elsewhere with hard
 * links, trim zero-filled tails from Blowfish-encrypted bucket files, and reconcile an account's
 * data files with the shared .Global folder by linking in either direction. A snapshot send writes
 * a task file into the task queue, runs it in this process, and moves it to the completed folder
 * on failure. The partial class also disposes its components and sets the service names.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Cloud.Storage;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.StorageServer;
using Garmevan.StoragePlatform.StorageServer.Interface;
using Garmevan.StoragePlatform.StorageServer.SingleInstanceStorage;
using Garmevan.StoragePlatform.StorageServer.Tasks.Gen3.Backup;
using Garmevan.StoragePlatform.StorageServerProtocol;
using Renvinex.Utilities;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Cryptography.Blowfish;
using Renvinex.Utilities.FileSystem;
using Renvinex.Utilities.Streams;
using Renvinex.Utilities.Strings;
using Strings = Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.StorageServerService
{
  public partial class StorageServerService : SPService
  {
    /// <summary>
    /// Writes and then reads a file on disk, timing each pass. With no Time and no Size it runs 10
    /// seconds against a 3 GB file; Size alone makes both passes run by byte count, and Time bounds
    /// them by seconds. Bad numbers print a message and return before any file exists, and the
    /// finally block deletes the bench file on every later path, failures included.
    /// </summary>
    private static void BenchDisk(CommandLineContext context, string disk)
    {
      string benchFile = Strings.Formatting.CombinePath(disk, "Bench.dat");
      // Drive label for messages and the free-space query, e.g. a root of "D:\" becomes "D:".
      string drive = Path.GetPathRoot(disk).TrimEnd(Path.DirectorySeparatorChar);
      int seconds = 10;
      if (Strings.Formatting.IsNullOrEmpty(context.Parameters["Time"]))
      {
        // int.MaxValue marks size-bound mode; later branches test for this exact value instead of
        // a separate flag.
        if (!Strings.Formatting.IsNullOrEmpty(context.Parameters["Size"]))
          seconds = int.MaxValue;
      }
      else if (!int.TryParse(context.Parameters["Time"], out seconds))
      {
        Console.WriteLine("Inappropriate value for time, use an integer value for the number of seconds");
        return;
      }
      else if (seconds > 600)
      {
        Console.WriteLine("Setting the time to the maximum of 600 (10 minutes)");
        seconds = 600;
      }
      // Size is in gigabytes here and becomes bytes once the file is open; 0 later means fill all
      // free space. availableFreeSpace stays long.MaxValue unless Size was given, so the zero case
      // only comes from the check below.
      long size = 3;
      long availableFreeSpace = long.MaxValue;
      if (!Strings.Formatting.IsNullOrEmpty(context.Parameters["Size"]))
      {
        if (!long.TryParse(context.Parameters["Size"], out size))
        {
          Console.WriteLine("Inappropriate value for size, use an integer value for the amount of gigabytes");
          return;
        }
        else
        {
          availableFreeSpace = Storage.GetDriveInfo(drive).AvailableFreeSpace;
          // Example: Size=50 gives 53,687,091,200 bytes; with 40 GB free this is too large, so
          // size drops to 0 and the whole free space is used.
          if (size * 1024L * 1024L * 1024L > availableFreeSpace)
          {
            Console.WriteLine("Size is greater than the available space on drive {0}, using the maximum available space".FormatWith(drive));
            size = 0L;
          }
        }
      }
      var stopwatch = new Stopwatch();
      try
      {
        long fileSizeBytes;
        TimeSpan elapsed;
        // The counting wrapper records how many bytes actually went through, so the real amount is
        // known even when the copy stops early.
        using (var byteCounterStream = new ByteCounterStream(Storage.CreateUncachedFile(benchFile, 0L, 0L), false))
        {
          if (size == 0L)
          {
            // 1073741824 is 1024 cubed; e.g. 21,474,836,480 free bytes gives 20.
            double sizeGB = Math.Round(availableFreeSpace / 1073741824.0, 2);
            Console.WriteLine("Pre-allocating {0:.##}GB file {1}".FormatWith(sizeGB, benchFile));
            byteCounterStream.SetLength(availableFreeSpace);
            // From here on size holds bytes, the bound the size-mode predicates compare against.
            size = availableFreeSpace;
          }
          else
          {
            Console.WriteLine("Pre-allocating {0}GB file {1}".FormatWith(size, benchFile));
            size *= 1024L * 1024L * 1024L;
            byteCounterStream.SetLength(size);
          }
          if (seconds == int.MaxValue)
          {
            Console.WriteLine("Benchmarking {0} writes".FormatWith(drive));
            var fireHoseStream = new FireHoseStream(TimeSpan.FromSeconds(seconds));
            stopwatch.Restart();
            fireHoseStream.CopyTo(byteCounterStream, long.MaxValue, (c, t) => c < size);
          }
          else
          {
            Console.WriteLine("Benchmarking {0} writes for {1} seconds".FormatWith(drive, seconds));
            // The source gets two seconds more than the benchmark window, leaving the stopwatch
            // predicate to end the write.
            var fireHoseStream = new FireHoseStream(TimeSpan.FromSeconds(seconds + 2));
            // Computed once as a long in milliseconds, so the predicate does a plain comparison
            // per call.
            long timeMS = seconds * 1000L;
            stopwatch.Restart();
            fireHoseStream.CopyTo(byteCounterStream, long.MaxValue, (c, t) => stopwatch.ElapsedMilliseconds < timeMS);
          }
          elapsed = stopwatch.Elapsed;
          fileSizeBytes = byteCounterStream.BytesWritten;
          // Shrinks the pre-allocated length to the bytes actually written, so the read pass
          // covers only real data; e.g. 3 GB pre-allocated with 1.2 GB written leaves a 1.2 GB
          // file.
          byteCounterStream.SetLength(fileSizeBytes);
        }
        // Rate from milliseconds: 5,368,709,120 bytes in 10,000 ms gives 536,870,912 bytes per
        // second.
        var bytesPerSecond = (long) (1000.0 * fileSizeBytes / elapsed.TotalMilliseconds);
        Console.WriteLine("Wrote {0} in {1:N1}s ({2}/s)", fileSizeBytes.ToSizeStringTrimmed(true), elapsed.TotalSeconds, bytesPerSecond.ToSizeStringTrimmed(true));
        Console.WriteLine("Waiting for file to flush to disk");
        // The read is capped at fileSizeBytes, the length left after the write pass.
        using (var byteCounterStream = new ByteCounterStream(Storage.ReadUncachedFile(benchFile), false))
        {
          if (seconds == int.MaxValue)
          {
            Console.WriteLine("Benchmarking {0} reads".FormatWith(drive));
            stopwatch.Restart();
            byteCounterStream.CopyTo(Stream.Null, fileSizeBytes, (c, t) => c < size);
          }
          else
          {
            Console.WriteLine("Benchmarking {0} reads for up to {1} seconds".FormatWith(drive, seconds));
            stopwatch.Restart();
            byteCounterStream.CopyTo(Stream.Null, fileSizeBytes, (c, t) => stopwatch.ElapsedMilliseconds < seconds * 1000L);
          }
          elapsed = stopwatch.Elapsed;
          // BytesRead replaces the written count, so the rate reflects what the read pass covered,
          // which can be less in time mode.
          fileSizeBytes = byteCounterStream.BytesRead;
        }
        bytesPerSecond = (long) (1000.0 * fileSizeBytes / elapsed.TotalMilliseconds);
        Console.WriteLine("Read {0} in {1:N1}s ({2}/s)", fileSizeBytes.ToSizeStringTrimmed(true), elapsed.TotalSeconds, bytesPerSecond.ToSizeStringTrimmed(true));
      }
      finally
      {
        // Runs on success and failure alike, so an interrupted benchmark does not leave a large
        // file behind.
        Storage.DeleteFile(benchFile, true);
      }
    }

    /// <summary>
    /// Removes every empty directory below folder and then folder itself, counting attempts and
    /// deletions. The AfterChildren listing gives each directory after its contents, so a chain of
    /// empty folders collapses bottom-up in one pass: for empty a\b\c, c goes first, then b, then
    /// a.
    /// </summary>
    private static void DelEmptyDir(string folder)
    {
      if (Directory.Exists(folder))
      {
        int deletedCount = 0;
        int totalCount = 0;
        Stopwatch stopwatch = Stopwatch.StartNew();
        var fileInformationList = Storage.FileSystem.GetEntries(folder, ReturnDirectories.AfterChildren, SearchOption.AllDirectories);
        foreach (var fileInformation in fileInformationList)
        {
          // The listing names each folder after its contents, files among them; only folders count.
          if (!fileInformation.IsDirectory)
            continue;
          string fullPath = fileInformation.FullPath;
          ++totalCount;
          if (CommonFileSystem.DeleteDirectoryIfEmpty(fullPath))
            ++deletedCount;
          // The title refreshes at most every 500 ms, showing the path relative to folder.
          if (stopwatch.ElapsedMilliseconds >= 500L)
          {
            Console.Title = "{0:N0} of {1:N0} deleted [{2}]".FormatWith(deletedCount, totalCount, fullPath.Substring(folder.Length));
            stopwatch.Restart();
          }
        }
        // The root is counted and tried last, after all its subfolders had their turn; with only
        // the empty a\b\c chain inside, the summary reads 4 of 4.
        ++totalCount;
        if (CommonFileSystem.DeleteDirectoryIfEmpty(folder))
          ++deletedCount;
        Console.WriteLine("{0:N0} of {1:N0} directories deleted", deletedCount, totalCount);
      }
      else
        Console.WriteLine("A valid folder is required");
    }

    /// <summary>
    /// Mirrors Input under Output: folders are recreated and files hard-linked, so both trees share
    /// file data without copying. If Input is a single file, Output is the link path for it. Only
    /// successful links are counted, and failures are printed only in verbose mode.
    /// </summary>
    private static void MakeLinks(CommandLineContext context)
    {
      string input = context.Parameters["Input"];
      if (Directory.Exists(input))
      {
        Stopwatch stopwatch = Stopwatch.StartNew();
        // Restarted on each title refresh, while stopwatch keeps the total elapsed time for the
        // messages.
        Stopwatch titleStopwatch = Stopwatch.StartNew();
        int linkedCount = 0;
        int createdCount = 0;
        string outputPath = context.Parameters["Output"];
        var inputEntries = Storage.FileSystem.GetEntries(input, ReturnDirectories.FilesAndDirectories,
          SearchOption.AllDirectories);
        bool verbose = context.IsParameterTrue("Verbose");
        foreach (var entry in inputEntries)
        {
          string inputPath = entry.FullPath;
          // The separator after input is trimmed, whether or not input ends with one. Without it,
          // CombinePath would receive a path that starts with a separator.
          string relativePath = inputPath.Substring(input.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
          string mergedPath = Strings.Formatting.CombinePath(outputPath, relativePath);
          if (entry.IsDirectory)
          {
            ++createdCount;
            // CreateDirectory does not fail on an existing folder, so a rerun over a partly built
            // output passes folders without error.
            Directory.CreateDirectory(mergedPath);
            if (verbose)
              Console.Write("Created ");
          }
          else if (Storage.FileSystem.CreateHardLink(inputPath, mergedPath))
          {
            ++linkedCount;
            if (verbose)
              Console.Write("Linked ");
          }
          else if (verbose)
            Console.Write("Failed to link ");
          if (verbose)
            Console.WriteLine(relativePath);
          if (titleStopwatch.ElapsedMilliseconds >= 500L)
          {
            Console.Title = "Linked {0} and created {1} in {2} [{3}]".FormatWith(linkedCount.QuantStr("file"), createdCount.QuantStr("folder"), stopwatch.Elapsed.TimePeriod(), relativePath);
            titleStopwatch.Restart();
          }
        }
        // The summary appears only when something was linked or created; an empty input tree
        // prints nothing.
        if (linkedCount > 0 || createdCount > 0)
          Console.WriteLine("Linked {0} and created {1} in {2}", linkedCount.QuantStr("file"), createdCount.QuantStr("folder"), stopwatch.Elapsed);
      }
      else if (File.Exists(input))
      {
        if (Storage.FileSystem.CreateHardLink(input, context.Parameters["Output"]))
          Console.Write("Linked ");
        else
          Console.Write("Failed to link ");
        Console.WriteLine(input);
      }
      else
        Console.WriteLine("A valid input file or folder is required");
    }

    /// <summary>
    /// Trims trailing zero bytes from an encrypted bucket file whose name parses to a 24-byte hash,
    /// keeping the file a whole number of 8-byte Blowfish blocks. Returns true only when the file
    /// was shortened; read errors and any other exception are printed and give false.
    /// </summary>
    private static bool FixLegacyPadding(byte[] dataKey, string fullPath, string relativePath)
    {
      var hash = fullPath.GetHashFromBucketFileName(true);
      try
      {
        if (hash?.Length == 24)
        {
          var buffer = new byte[512];
          int bytesRead;
          long streamLen;
          long position;
          try
          {
            using (var fileStream = new SafeFileStream(fullPath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read, buffer.Length, FileOptions.SequentialScan))
            {
              streamLen = fileStream.Length;
              // Reads at most the last 512 bytes, from an offset RoundUpToBlockSize puts on an
              // 8-byte boundary so the buffer lines up with cipher blocks; e.g. a 1,003-byte file
              // starts at 496 (491 rounded up) and reads 507 bytes, and a file shorter than 512 is
              // read from 0.
              position = UncachedFileStream.RoundUpToBlockSize(Math.Max(streamLen - buffer.Length, 0L), 8);
              fileStream.Position = position;
              bytesRead = fileStream.ReadGreedy(buffer);
            }
          }
          catch (Exception ex)
          {
            Console.WriteLine("Error while reading header of {0} : {1}", relativePath, ex.Message);
            return false;
          }
          int dataEnd = bytesRead;
          // Scans back to the last non-zero byte; dataEnd is the length up to it. If every byte
          // read is zero, dataEnd stays at bytesRead and nothing is trimmed.
          for (int index = bytesRead - 1; index >= 0; --index)
          {
            if (buffer[index] != 0)
            {
              dataEnd = index + 1;
              break;
            }
          }
          if (dataEnd < bytesRead)
          {
            var blowfishCbc = new BlowfishCBC(dataKey, 0, dataKey.Length);
            // CBC decryption of a block needs the preceding ciphertext block, so the first 8 bytes
            // serve as IV and decryption starts at offset 8. It happens in place in the buffer,
            // which is never written back; the file is only truncated.
            blowfishCbc.SetIV(buffer, 0);
            int decrypted = blowfishCbc.Decrypt(buffer, 8, buffer, 8, bytesRead - 8);
            int decryptedEnd = 8 + decrypted;
            // A last non-zero byte at offset 7 mod 8 leaves the data one byte short of a block; if
            // the decrypted byte after it is a count from 1 to 8, it is kept as a padding byte
            // whose ciphertext was zero. E.g. dataEnd 495 (61 times 8 plus 7) with decrypted value
            // 3 becomes 496.
            if (dataEnd < bytesRead && dataEnd < decryptedEnd && dataEnd % 8 == 7)
            {
              byte padding = buffer[dataEnd];
              if (padding > 0 && padding <= 8)
                dataEnd += 1;
            }
            // position is a multiple of 8, so newLength is aligned only when dataEnd is; a result
            // such as 488 plus 491 is reported and left alone rather than cut mid-block.
            long newLength = position + dataEnd;
            if (newLength < streamLen)
            {
              if (newLength % 8L != 0L)
              {
                Console.WriteLine("Not trimming {0} by {1} bytes (to {2})", relativePath, streamLen - newLength, newLength);
              }
              else
              {
                Console.WriteLine("Trimming {0} by {1} bytes (to {2})", relativePath, streamLen - newLength, newLength);
                // The truncation uses a second, write-only stream, opened after the read stream
                // has been closed.
                using (var fileStream = new SafeFileStream(fullPath, FileMode.Open, FileAccess.Write, FileShare.Read))
                  fileStream.SetLength(newLength);
                return true;
              }
            }
          }
        }
      }
      catch (Exception ex)
      {
        Console.WriteLine("Error while processing {0} : {1}", relativePath, ex.Message);
      }
      return false;
    }

    /// <summary>
    /// Sends an account snapshot folder to a server by building a BackupSnapshotSend task and
    /// running it in this process. Arguments are checked in order (help, AccountDir, key, Server,
    /// Account), and the first missing one prints a message and stops.
    /// </summary>
    private void SendBackupSnapshot(CommandLineContext context, string accountDir, string userKey)
    {
      if (context.IsParameterTrue("?") || context.IsParameterTrue("-help"))
      {
        Console.WriteLine("Send the Backup Snapshot to the specified server.");
        Console.WriteLine("Usage: SendBackupSnapshot -Account=accountGuid -AccountDir=snapshotDir -Server=serverIPandPort -Key=encryptionKey");
      }
      else if (Strings.Formatting.IsNullOrEmpty(accountDir))
      {
        Console.WriteLine("AccountDir cannot be empty. Please specify a valid path to the snapshot, ie. -AccountDir=\"C:\\path\"");
      }
      else
      {
        if (Strings.Formatting.IsNullOrEmpty(userKey))
        {
          // With no key on the command line, ReadKeySecurely supplies one; an empty result still
          // aborts.
          userKey = ReadKeySecurely();
          if (Strings.Formatting.IsNullOrEmpty(userKey))
          {
            Console.WriteLine("A valid encryption key is required");
            return;
          }
        }
        string server = context.Parameters["Server"];
        if (Strings.Formatting.IsNullOrEmpty(server))
        {
          Console.WriteLine("Server required, e.g. -Server=storageserver:8443");
        }
        else
        {
          string account = context.Parameters["Account"];
          if (Strings.Formatting.IsNullOrEmpty(account))
            account = Strings.Formatting.GetFileNameAnyPlatform(accountDir);
          Guid accountId;
          if (!Guid.TryParse(account, out accountId))
          {
            Console.WriteLine("Account Guid required, e.g. -Account=guid");
          }
          else
          {
            SSProxyFactory.RegisterProxyFactory();
            var proxy = SPProxyFactory.Instance.GetProxy<ISSClientApiService>(server, account, userKey, true);
            // This one-hour console session goes to the task in the message and is closed in the
            // finally block whether the send succeeds or fails.
            string session = proxy.CreateSession(null, new TimeSpan(1, 0, 0), HttpSessionType.Console).Session;
            // Case-insensitive keys, so lookups such as Attempt match regardless of case.
            var taskMessage = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string taskId = Guid.NewGuid().ToString();
            taskMessage["AccountGuid"] = account;
            taskMessage["SnapshotDir"] = accountDir;
            taskMessage["Server"] = server;
            taskMessage["Session"] = session;
            taskMessage["TaskID"] = taskId;
            taskMessage["InitiatedBy"] = "ConsoleSendBackupSnapshot";
            string path = Strings.Formatting.CombinePath(Globals.BaseSettings.TaskQueuePath, taskId + ".BackupSnapshotSend");
            // CreateNew fails if the path already exists; the fresh Guid in the name makes a clash
            // unlikely. WriteThrough sends each write through to disk.
            FileStream taskFile = Storage.FileSystem.OpenFile(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read, FileOptions.WriteThrough | FileOptions.SequentialScan, false, 65536);
            NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
            try
            {
              SSGlobals.Settings.MirroringEnabled = false;
              // The message is serialized as name/value lines joined into one string, UTF-8
              // encoded; the task object receives the open file, not a path.
              taskFile.Write(((IDictionary) taskMessage).ToNameValueLines().ToSingleLine<string>().ToUtf8());
              var sendBackupSnapshot = new BackupSnapshotSend(taskFile);
              sendBackupSnapshot.Execute();
              sendBackupSnapshot.TaskCompleted();
            }
            catch (Exception ex)
            {
              logger.Error(ex, "Sending the Backup Snapshot failed: " + ex.Message);
              // The message built above has no Attempt entry, so a failure here records attempt 1
              // along with the exception text.
              int attempt = taskMessage.GetValueOrDefault("Attempt", 0) + 1;
              taskMessage["Attempt"] = attempt.ToInvariantString();
              taskMessage["Message"] = ex.Message;
              taskFile.Position = 0L;
              taskFile.Write(((IDictionary) taskMessage).ToNameValueLines().ToSingleLine<string>().ToUtf8());
              // The file is rewritten from the start and truncated to the new end, so no bytes of
              // the earlier message remain after it.
              taskFile.SetLength(taskFile.Position);
              Storage.FileSystem.CreateDirectory(Globals.BaseSettings.CompletedTaskPath);
              string destinationPath = Strings.Formatting.CombinePath(Globals.BaseSettings.CompletedTaskPath, taskId + ".BackupSnapshotSend");
              // Moved through the open handle into the completed folder, created first if missing,
              // before the file is closed.
              Storage.FileSystem.RenameOpenFile(taskFile.GetHandleSafely<FileStream>(), path, destinationPath, false);
              taskFile.Close();
            }
            finally
            {
              proxy.CloseSession(session);
            }
          }
        }
      }
    }

    /// <summary>
    /// Reconciles an account's Data files with the shared .Global folder beside the account folder,
    /// using hard links so one copy serves both. With reportonly it prints what would change and
    /// alters nothing.
    /// </summary>
    public void LinkDataFilesToGlobal(string accountDir, bool reportonly = false)
    {
      if (Strings.Formatting.IsNullOrEmpty(accountDir) || !Directory.Exists(accountDir))
      {
        Console.WriteLine("Account folder not found");
      }
      else
      {
        string settingsFile = Strings.Formatting.CombinePath(accountDir, "Settings.txt");
        if (!File.Exists(settingsFile))
        {
          Console.WriteLine("Account settings missing");
        }
        else
        {
          // .Global is a sibling of the account folder: for accounts\X the global store is
          // accounts\.Global.
          string globalDir = Strings.Formatting.CombinePath(Path.GetDirectoryName(accountDir), ".Global");
          string dataDir = Strings.Formatting.CombinePath(accountDir, "Data");
          var accountSettings = new AccountSettings(settingsFile);
          if (accountSettings.SisDisabled || accountSettings.SisBehaviour == SisBehaviour.Disabled)
          {
            Console.WriteLine("SisDisabled for this account");
          }
          else
          {
            Console.WriteLine("Checking files for " + accountSettings.AccountGroup + "\\" + accountSettings.AccountName + " (" + Path.GetFileName(accountDir) + ")");
            // Generation below 3 uses the Gen1 reader, 3 and above the Gen3 one; a non-null
            // pre-patch hash excludes the file below.
            Func<string, byte[]> hashForExistingFile = accountSettings.Generation < 3 ? new Func<string, byte[]>(DataFileGen1.GetPrePatchHashForExistingFile) : new Func<string, byte[]>(DataFileGen3.GetPrePatchHashForExistingFile);
            IEnumerable<FileInformation> entries = Storage.FileSystem.GetEntries(dataDir, ReturnDirectories.Files, SearchOption.AllDirectories);
            int exported = 0;
            int imported = 0;
            // Plain files below this combined size stay local; e.g. with a 64 KiB threshold and 4
            // KiB overspill, a 60 KiB non-stub file is not exported.
            long minSize = SSGlobals.Settings.SmallFileThreshold + SSGlobals.Settings.SmallFileOverspill;
            foreach (var fileInformation in entries)
            {
              // Names with no dot, or whose first dot is the first character, pass; any name with
              // a dot after the first character, such as the .tmp links made below, is skipped.
              if (fileInformation.Name.IndexOf('.') <= 0)
              {
                string localPath = fileInformation.FullPath;
                byte[] hashFromBucketFileName = localPath.GetHashFromBucketFileName(true);
                // The bucket name is rebuilt from the parsed hash, so the Global path uses that
                // name rather than the local file name as written.
                string bucketFileName = hashFromBucketFileName.GetBucketFileName();
                bool hasPrePatchHash = hashForExistingFile(localPath) != null;
                if (!hasPrePatchHash)
                {
                  string globalPath = Strings.Formatting.CombinePath(globalDir, bucketFileName);
                  CloudFileProperties properties;
                  bool isLocalStub = DataFileGen3.IsStubFile(localPath, out properties);
                  // Export: a missing Global entry is filled by linking the local file in, if it
                  // is a stub or large enough.
                  if (!Storage.FileSystem.Exists(globalPath))
                  {
                    if (isLocalStub || fileInformation.Size >= minSize)
                    {
                      Console.WriteLine(Strings.Formatting.FormatWith("Local {0} {1} does not exist in Global", isLocalStub ? "stub" : "file", localPath));
                      if (!reportonly)
                      {
                        Storage.FileSystem.CreateHardLink(localPath, globalPath);
                        ++exported;
                      }
                    }
                  }
                  else
                  {
                    bool isGlobalStub = DataFileGen3.IsStubFile(globalPath, out properties);
                    if (isLocalStub && !isGlobalStub)
                    {
                      Console.WriteLine("Replacing Global file " + localPath + " with a stub");
                      if (!reportonly)
                      {
                        // The stub is linked under a unique temporary name and then moved over the
                        // Global file rather than deleting that file first; on IOException the
                        // temporary link is removed and the Global file stays.
                        string tempTargetPath = globalPath + "." + Guid.NewGuid().ToString() + ".tmp";
                        Storage.FileSystem.CreateHardLink(localPath, tempTargetPath);
                        try
                        {
                          Storage.FileSystem.MoveFileAndReplaceTarget(tempTargetPath, globalPath, false);
                          ++exported;
                        }
                        catch (IOException ex)
                        {
                          Console.WriteLine("Unable to overwrite Global file " + globalPath + " with stub from local : " + ex.Message);
                          Storage.DeleteFile(tempTargetPath, true);
                        }
                      }
                    }
                    else
                    {
                      ulong globalVolumeId = Storage.FileSystem.GetUniqueVolumeId(globalPath);
                      // GetUniqueVolumeId gives the file's id on its volume (the inode or NTFS
                      // file index); 0, when it cannot be read, skips the file.
                      if (globalVolumeId != 0UL)
                      {
                        ulong localVolumeId = Storage.FileSystem.GetUniqueVolumeId(localPath);
                        // The local file is replaced only when it is not already a link to the
                        // Global copy.
                        if (localVolumeId != globalVolumeId)
                        {
                          Console.WriteLine(Strings.Formatting.FormatWith("Replacing local file {0} with a {1} from Global", localPath, isGlobalStub ? "stub" : "file"));
                          if (!reportonly)
                          {
                            string tempTargetPath = localPath + "." + Guid.NewGuid().ToString() + ".tmp";
                            if (Storage.FileSystem.CreateHardLink(globalPath, tempTargetPath))
                            {
                              // imported is counted once the temporary link exists, before the
                              // move is tried.
                              ++imported;
                              try
                              {
                                Storage.FileSystem.MoveFileAndReplaceTarget(tempTargetPath, localPath, false);
                              }
                              catch (IOException ex)
                              {
                                Console.WriteLine("Unable to overwrite local file " + localPath + " with link from .Global: " + ex.Message);
                                Storage.DeleteFile(tempTargetPath, true);
                              }
                            }
                          }
                        }
                      }
                    }
                  }
                }
              }
            }
            // Nothing is printed after a report-only run or when no file changed.
            if (reportonly || exported + imported <= 0)
              return;
            Console.WriteLine("{0} exported, {1} imported", exported, imported);
          }
        }
      }
    }

    /// <summary>
    /// Disposes the components container only on explicit disposal, then lets the base class
    /// release its own resources.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing && this.components != null)
        this.components.Dispose();
      base.Dispose(disposing);
    }

    /// <summary>
    /// Sets the internal service name and the display name.
    /// </summary>
    private void InitializeComponent()
    {
      this.ServiceName = "SS_Service";
      this.ServiceDisplayName = "Renvinex StorageServer Service";
    }

    /// <summary>
    /// Holds file and folder counts and a completion event, which starts unsignaled.
    /// </summary>
    private class ProgressInfo
    {
      internal int FileCount;
      internal int DirCount;
      internal readonly ManualResetEventSlim Completed = new ManualResetEventSlim();
    }
  }
}
