/*
 * Builds password-protected, AES-256 encrypted zip archives, including an archive of the
 * installation directory placed in the server backup folder. Callers provide a delegate that adds
 * entries, and choose whether failures are rethrown or only logged.
 */
using Renvinex.Utilities;
using Renvinex.Utilities.Compression.Zip;
using Renvinex.Utilities.Strings;
using System;
using System.Diagnostics;
using NLog;
using Storage = Renvinex.Utilities.Storage;

namespace Garmevan.StoragePlatform.Common
{
    public class SPZipHelper
    {
        private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();

        public void ZipInstallationFolder(bool throwErrors)
        {
            var programFilesPath = Globals.BaseDirectory;
            var zipPath = Formatting.CombinePath(Globals.BaseSettings.ServerBackupPath, "ProgramFiles.zip");

            _logger.Debug("Backing up program files from {0} to {1}", programFilesPath, zipPath);
            // Removes any earlier archive at this path before a new one is built.
            Storage.DeleteFile(zipPath, false);
            CreateZipFile(zipPath, (zip) =>
            {
                zip.AddDirectory(programFilesPath);
            }, throwErrors);
        }

        /// <summary>
        /// Opens a zip at zipPath, sets the admin password and AES-256 encryption, lets addContents
        /// add entries, and then saves. Errors are logged with the path and rethrown only when
        /// throwErrors is true.
        /// </summary>
        public void CreateZipFile(string zipPath, Action<ZipFile> addContents, bool throwErrors)
        {
            _logger.Trace("Creating zip file {0}", zipPath);
            var sw = Stopwatch.StartNew();
            try
            {
                using (var zip = new ZipFile(zipPath))
                {
                    // The password and encryption are set before the callback runs, so every entry
                    // it adds is encrypted.
                    zip.Password = Globals.BaseSettings.AdminPass;
                    zip.Encryption = EncryptionAlgorithm.WinZipAes256;
                    addContents.Invoke(zip);
                    zip.Save();
                }
                // The elapsed time is only formatted and logged when debug logging is enabled.
                if (_logger.IsDebugEnabled)
                {
                    sw.Stop();
                    _logger.Debug("Successfully compressed contents to {0} in {1}", zipPath, Dates.TimePeriod(sw.Elapsed));
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "Could not create zip file {0}: " + e.Message, zipPath);
                if (throwErrors)
                    throw;
            }
        }
    }
}
