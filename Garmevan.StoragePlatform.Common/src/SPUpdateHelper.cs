/*
 * Stores uploaded installer files in the configured update folder and starts installs from them.
 * SaveUpdate writes the stream to a temporary file, renames it, and for the target "self" queues
 * Update on the concurrent helper. Update checks the AllowRemoteUpdates setting, a five-minute
 * throttle and the file's signature, then either runs the backup-and-install step directly or
 * queues it. Both entry points reject file names that resolve outside the update folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Properties;
using Microsoft.Extensions.DependencyInjection;
using NLog;
using Renvinex.Utilities;
using Renvinex.Utilities.Exceptions;
using Renvinex.Utilities.Strings;
using Renvinex.Utilities.Streams;

namespace Garmevan.StoragePlatform.Common
{
    public class SPUpdateHelper : ISPUpdateHelper
    {
        private static readonly NLog.ILogger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Static, so the five-minute throttle applies across all instances; it is set only after a
        /// file passes the signature check.
        /// </summary>
        private static DateTime _lastUpdateRequest = DateTime.MinValue;
        private IUtilitiesHelper UtilitiesHelper { get; }
        private ISPInstallHelper InstallHelper { get; }
        private ISPConcurrentHelper ConcurrentHelper { get; }

        public SPUpdateHelper(IUtilitiesHelper utilitiesHelper, ISPInstallHelper installHelper, ISPConcurrentHelper concurrentHelper)
        {
            UtilitiesHelper = utilitiesHelper;
            InstallHelper = installHelper;
            ConcurrentHelper = concurrentHelper;
        }

        //Saving update using this method
        public virtual void SaveUpdate(string fileName, Stream updateStream, string target)
        {
            string filePath = Formatting.CombinePath(Globals.BaseSettings.SPUpdateSearchPath, fileName);
            // Rejects names such as ..\x that resolve outside the folder, before anything is
            // written.
            if (!IsInUpdateFolder(filePath))
            {
                throw new ArgumentException("Invalid update file name", nameof(fileName));
            }

            _logger.Info("Saving new update: {0}", filePath);
            // Writing to .tmp and renaming afterwards means a short or failed copy never appears
            // under the final name.
            using (FileStream fos = Storage.CreateFile(filePath + ".tmp", 0))
            {
                updateStream.CopyTo(fos, null);

                fos.Flush();
                if (fos.Position < updateStream.Length)
                {
                    throw new IncompleteFileException(filePath, updateStream.Length, fos.Position);
                }
            }

            Storage.MoveFile(filePath + ".tmp", filePath);

            // Any other target only stores the file. When remote updates are disabled, the file
            // has already been saved before the exception below is thrown.
            if (target.SameText("self"))
            {
                if (Globals.BaseSettings.AllowRemoteUpdates)
                {
                    // The queued work resolves an ISPUpdateHelper and calls Update with
                    // updatedViaTask false, which then queues the installer once more.
                    ConcurrentHelper.Queue(
                        (provider, f) => provider.GetRequiredService<ISPUpdateHelper>()
                            .Update(f, false), fileName);
                }
                else
                {
                    throw new Exception(Resources.Remote_updates_has_been_disabled_by_the_AllowRemoteUpdates_setting);
                }
            }
        }

        /// <summary>
        /// Object-typed entry point that runs Update with updatedViaTask true, so the installer
        /// runs inside this call.
        /// </summary>
        protected void Update(object fileName)
        {
            Update((string)fileName, true);
        }

        public bool Update(string fileName, bool updatedViaTask = false)
        {
            if (!Globals.BaseSettings.AllowRemoteUpdates)
            {
                throw new Exception(Resources.Remote_updates_has_been_disabled_by_the_AllowRemoteUpdates_setting);
            }
            // Example: after a request accepted at 10:00, a call at 10:04 is 4 minutes in and
            // returns false; a call at 10:05 proceeds.
            if (InstallHelper.IsUpdating || (DateTime.Now - _lastUpdateRequest).TotalMinutes < 5)
            {
                _logger.Debug(Resources.Cannot_call_update_at_this_time__another_request_might_be_busy_);
                return false;
            }

            string filePath = Path.Combine(Globals.BaseSettings.SPUpdateSearchPath, fileName);

            if (!IsInUpdateFolder(filePath) || !File.Exists(filePath))
            {
                _logger.Error(Resources.Update_file_not_found);
                return false;
            }

            _logger.Info(Resources.Installing_new_update_x, filePath);
            try
            {
                // The two callbacks only log which check failed. A false result stops the install
                // without updating the throttle time.
                if (!UtilitiesHelper.FileIsTrusted(filePath, () => _logger.Error(Resources.Update_failed__file_is_not_signed_by_a_trusted_CA),
                        () => _logger.Error(Resources.Update_failed__file_is_not_signed_by_Renvinex)))
                {
                    return false;
                }
                _lastUpdateRequest = DateTime.Now;
                // From a queued task, the installer runs synchronously and its result is returned.
                // Otherwise it is queued, and true only means it was scheduled.
                if (updatedViaTask)
                {
                    return InstallHelper.BackupAndExecuteInstaller(filePath);
                }

                ConcurrentHelper.Queue(
                    (provider, p) => provider.GetRequiredService<ISPInstallHelper>()
                        .BackupAndExecuteInstaller(p), filePath);
                return true;
            }
            catch (Exception exc)
            {
                _logger.Error(exc, Resources.Update_failed_x, exc.Message);
                return false;
            }
        }

        private static bool IsInUpdateFolder(string filePath)
        {
            string searchPath = Globals.BaseSettings.SPUpdateSearchPath;
            // An empty setting is treated as the current directory.
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(searchPath) ? "." : searchPath);
            // The trailing separator stops a sibling folder such as updates2 from counting as
            // inside updates; the prefix test ignores case.
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                basePath += Path.DirectorySeparatorChar;
            }

            string fullPath = Path.GetFullPath(filePath);
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        public List<string> GetUpdateFiles()
        {
            if (Directory.Exists(Globals.BaseSettings.SPUpdateSearchPath))
            {
                Directory.CreateDirectory(Globals.BaseSettings.SPUpdateSearchPath);

                var fileNames = new List<string>();
                var searchPathFiles = Directory.GetFiles(Globals.BaseSettings.SPUpdateSearchPath, "*");
                foreach (var searchPathFile in searchPathFiles)
                {
                    fileNames.Add(Path.GetFileName(searchPathFile));
                }

                // An empty folder, or a missing one, yields a one-item list holding a message
                // instead of an empty list.
                if (fileNames.Count > 0)
                {
                    return fileNames;
                }

                return new List<string>() { "No available updates found" };
            }

            return new List<string>() { "No update path found" };
        }
    }
}
