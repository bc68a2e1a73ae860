/*
 * Packs server configuration into a backup zip and writes files pushed by a server back onto disk.
 * BackupServerFiles replaces Backup.zip in ServerBackupPath with the server certificate and every
 * Settings.xml found beside the settings folder, and can add the installation folder.
 * StoreFilesFromSegments reads pairs of segments: a name=value metadata segment, then the file
 * contents. It writes each file to a temporary file, moves it into place with retries and restores
 * its write time. The exit-signal timer lets a shutdown cut the retry wait short.
 */
using System;
using System.Diagnostics;
using System.IO;
using NLog;
using Renvinex.Utilities;
using Renvinex.Utilities.Compression.Zip;
using Renvinex.Utilities.Settings;
using Renvinex.Utilities.Strings;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Exceptions;
using Renvinex.Utilities.FileSystem;
using Renvinex.Utilities.Platform;
using Renvinex.Utilities.Streams;

namespace Garmevan.StoragePlatform.Common
{
  public class SPServerBackupHelper : Interface.ISPServerBackupHelper
  {
    private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();
    private readonly Interface.IExitSignalTimer _signalTimerExit;

    public SPServerBackupHelper(Interface.IExitSignalTimer signalTimerExit)
    {
      _signalTimerExit = signalTimerExit;
    }


    public void BackupServerFiles(bool includeInstallationFolder = false, bool throwErrors = false)
    {
      _logger.Debug("Backing up server files");
      var stopwatch = Stopwatch.StartNew();
      string currentDirectory = Globals.BaseSettings.ServerBackupPath;
      Directory.CreateDirectory(currentDirectory);
      var backupPath = currentDirectory.CombinePath("Backup.zip");
      // Any earlier archive is deleted first, so each call leaves one archive built from the
      // current files.
      Storage.DeleteFile(backupPath, ignoreError: false);
      var spZipHelper = new SPZipHelper();
      spZipHelper.CreateZipFile(backupPath, (zip) =>
      {
        if (!Globals.BaseSettings.ServerCertFile.IsNullOrEmpty() && Storage.FileSystem.Exists(Globals.BaseSettings.ServerCertFile))
        {
	      // The second argument is the last component of the settings folder path.
	      zip.AddFile(Globals.BaseSettings.ServerCertFile, Path.GetFileName(SettingsManager.SettingsFolder));
        }
        // Scans the parent of the settings folder, so Settings.xml in the settings folder itself
        // and in every sibling folder is added, each under its own folder name. A settings folder
        // with no parent skips this step.
        var settingsFolderParent = Path.GetDirectoryName(SettingsManager.SettingsFolder);
        if (settingsFolderParent == null) return;
        var directories = Directory.GetDirectories(settingsFolderParent, "*");
        foreach (var directory in directories)
        {
          var settingsFile = Formatting.CombinePath(directory, "Settings.xml");
          if (File.Exists(settingsFile))
          {
	        zip.AddFile(settingsFile, Path.GetFileName(directory));
          }
        }
      }, throwErrors);

      if (includeInstallationFolder)
      {
        spZipHelper.ZipInstallationFolder(throwErrors);
      }

      // Elapsed time is measured and logged only when debug logging is enabled.
      if (_logger.IsDebugEnabled)
      {
        stopwatch.Stop();
        _logger.Debug("Completed backup of server files in {0}", Dates.TimePeriod(stopwatch.Elapsed)); 
      }
    }

    public virtual void StoreFilesFromSegments(Stream segments)
    {
      var serverBackupPath = Globals.BaseSettings.ServerBackupPath;
      // This check runs before the try, so a failure here is not logged by the catch below.
      Storage.VerifyFolderAccessibility(serverBackupPath);

      try
      {
        using (var segmentStream = new SegmentStream(segments, SegmentHeaderFormat.Summary, true))
        {
          var directory = string.Empty;
          while (segmentStream.MoveToNextSegment())
          {
            var metaSegment = segmentStream.ContentsAsString().ToNameValueList();
            // A metadata segment with no entries, or one with no contents segment after it, ends
            // the transfer.
            if (metaSegment.Count == 0 || !segmentStream.MoveToNextSegment())
            {
              break;
            }
            // Example: Folder "/Config/Sub" loses its leading separator, becomes Config\Sub on
            // Windows and is placed under the settings folder. The two update names map to their
            // configured paths, and an absent Folder means ServerBackupPath.
            directory = metaSegment.GetValueOrDefault("Folder");
            var relativePath = string.Empty;
            if (directory.IsNullOrEmpty())
            {
              directory = serverBackupPath;
              _logger.Trace("Folder was not found in metaData. Using Globals.BaseSettings.ServerBackupPath: {0}", serverBackupPath);
            }
            else
            {
              // relativePath keeps the sender's text and is used only in log messages.
              relativePath = directory;
              directory = directory.Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
              // Any ".." or rooted folder stops the whole transfer with ArgumentException, which
              // the outer catch logs and rethrows.
              if (directory.Contains("..") || Path.IsPathRooted(directory))
              {
                throw new ArgumentException("The folder " + directory + " is invalid");
              }
              switch (directory)
              {
              case "UpdateSearchPath":
                directory = Globals.BaseSettings.UpdateSearchPath;
                break;
              case "SPUpdateSearchPath":
                directory = Globals.BaseSettings.SPUpdateSearchPath;
                break;
              default:
                directory = SettingsManager.SettingsFolder.CombinePath(directory);
                break;
              }
              _logger.Trace("Folder was found in metaData. Directory: {0}", directory);
            }

            var unsafeFileName = metaSegment["FileName"];
            // The file name gets the same ".." test, and each part split on the platform separator
            // is rejected if it is rooted.
            if (unsafeFileName != null && (unsafeFileName.Contains("..") || Array.Exists(unsafeFileName.Split(Path.DirectorySeparatorChar), p => Path.IsPathRooted(p))))
            {
              throw new ArgumentException("The file name " + unsafeFileName + " is invalid");
            }
            relativePath = relativePath.CombinePath(unsafeFileName);
            _logger.Debug("Receiving {0}", relativePath);

            // Contents are written to the target path plus ".tmp" and handed to GoLive below with
            // the final target path.
            var destinationFilePath = directory.CombinePaths(unsafeFileName.Split(Path.DirectorySeparatorChar));
            var destinationPath = destinationFilePath + ".tmp";

            var tempDir = destinationPath.GetParentDir();
            _logger.Trace("Creating temp directory {0}", tempDir);
            Storage.VerifyFolderAccessibility(tempDir);

            var resumePosition = metaSegment.GetValueOrDefault("ResumeAt");
            _logger.Trace("Receiving file {0} from position {1}", relativePath, resumePosition);
            var intResumePosition = Conversion.ToLong(resumePosition);
            _logger.Trace("Creating file {0}", destinationPath);
            using (var fileStream = Storage.CreateFile(destinationPath, intResumePosition))
            {
              // The file length is set to ResumeAt plus the segment length before copying.
              // Example: ResumeAt 1000 and a 500-byte segment expect position 1500, and stopping
              // short of that throws IncompleteFileException.
              fileStream.SetLength(intResumePosition + segmentStream.Length);
              segmentStream.CopyTo(fileStream, null);
              fileStream.Flush();
              if (fileStream.Position < intResumePosition + segmentStream.Length)
              {
                throw new IncompleteFileException(destinationFilePath, intResumePosition + segmentStream.Length, fileStream.Position);
              }
            }

            // Allows up to six GoLive attempts. After each IOException before the last, it waits
            // up to 20 seconds on the exit signal: at most five waits, 100 seconds in all. If the
            // signal fires, the loop stops without error and leaves the .tmp file; the sixth
            // failure rethrows.
            var retry = 6;
            while (retry > 0)
            {
              try
              {
                Storage.GoLive(destinationPath, destinationFilePath);
                break;
              }
              catch (IOException ex)
              {
                _logger.Debug(ex, ex.Message);
                retry--;
                if (retry == 0)
                {
                  throw;
                }
                if (_signalTimerExit.WaitOne(TimeSpan.FromSeconds(20)))
                {
                  break;
                }
              }
            }
            // LastWriteTime is a DateTime.ToBinary value, and -1 means it is absent; an
            // IOException while setting it is ignored.
            var lastWriteTime = metaSegment.GetValueOrDefault("LastWriteTime", -1L);
            if (lastWriteTime != -1L)
            {
              try
              {
                File.SetLastWriteTimeUtc(destinationFilePath, DateTime.FromBinary(lastWriteTime));
              }
              catch (IOException)
              {
              }
            }

            // Files bound for ServerBackupPath are not logged one by one. After the loop,
            // directory holds the last file's folder, and the summary is logged only if that
            // folder was ServerBackupPath.
            if (directory != Globals.BaseSettings.ServerBackupPath)
            {
              _logger.Info("Received file {0} ({1})", relativePath, segmentStream.Length.ToSizeString());
            }
          }
          if (directory == Globals.BaseSettings.ServerBackupPath)
          {
            _logger.Info("Received recovery information from server at {0}", Globals.CallContext.RemoteAddress);
          }
        }
      }
      catch (Exception e)
      {
        // Every failure is logged and rethrown, and files already moved into place stay there.
        _logger.Error(e, "Error while writing file " + e.Message);
        throw;
      }
    }
  }
}
