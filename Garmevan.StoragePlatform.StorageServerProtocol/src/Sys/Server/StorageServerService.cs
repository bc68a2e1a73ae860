/*
 * Exposes storage-server operations to remote callers: event polling, data-key cache and key
 * management, telemetry, mirror credentials and snapshot upload sessions. Most methods read shared
 * static state from SSGlobals (settings, key cache, key manager) rather than instance fields.
 * Creating a snapshot session runs in a fixed order: reject a snapshot already being imported,
 * resolve the account's storage folder, choose or reuse an upload folder with enough disk space,
 * then build and save a session. Failures at each step surface as HttpException with codes 400,
 * 403, 409 or 413.
 */
using Renvinex.Utilities.Exceptions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Renvinex.Utilities.Settings;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;
using Renvinex.Utilities.Strings;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.StorageServer;
using Garmevan.StoragePlatform.StorageServer.Interface;
using Garmevan.StoragePlatform.StorageServer.Sys.Server;
using Renvinex.Utilities;
using Renvinex.Utilities.FileSystem;
using NLog;
using Garmevan.StoragePlatform.Common.Web;
using Renvinex.Utilities.Collections;
using Garmevan.StoragePlatform.Common.Structs;
using Garmevan.StoragePlatform.Common.DataContracts;
using Garmevan.StoragePlatform.StorageServer.Structs;
using Garmevan.StoragePlatform.Common.Events;
using Garmevan.StoragePlatform.Common.Sys.Server;
using Garmevan.StoragePlatform.StorageServerProtocol.Properties;
using Resources = Garmevan.StoragePlatform.StorageServerProtocol.Properties.Resources;

namespace Garmevan.StoragePlatform.StorageServerProtocol.Sys.Server
{
    /// <summary>
    /// The event and account managers are held as Lazy wrappers, so neither is resolved until a
    /// method first reads the EventManager or AccountManager property.
    /// </summary>
    public class StorageServerService : CommonServerService, IStorageServerService
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private Lazy<ISSEventManager> _eventManager;
        private Lazy<IAccountManager> _accountManager;

        private ISSEventManager EventManager => _eventManager.Value;
        private IAccountManager AccountManager => _accountManager.Value;

        /// <summary>
        /// Constructor for initialising the service
        /// </summary>
        public StorageServerService(Lazy<ISSEventManager> eventManager,
            Lazy<IAccountManager> accountManager,
            Lazy<ISPSessionManager> sessionManager, Lazy<ISPTelemetryHelper> telemetryHelper,
            Lazy<ISPPasswordHelper> passwordHelper, Lazy<ISPServersHelper> serversHelper,
            Lazy<ISPServerBackupHelper> serverBackupHelper)
            : base(sessionManager, telemetryHelper, passwordHelper, serversHelper, serverBackupHelper)
        {
            _accountManager = accountManager;
            _eventManager = eventManager;
        }
        /// <summary>
        /// XmlRpc method to get latest tool events 
        /// </summary>
        /// <param name="lastEvent"></param>
        /// <returns>BaseEventArgs</returns>
        public BaseEventArgs GetEvent(string lastEvent)
        {
            // Forwards the caller's last-seen event marker unchanged and returns whatever the
            // event manager produces for it.
            return EventManager.OnEventAvailable(lastEvent);
        }

        /// <summary>
        /// Gets the supported versions
        /// </summary>
        /// <returns>The supported versions.</returns>
        public string GetSupportedVersions()
        {
            return SSGlobals.GetSupportedVersions();
        }

        /// <summary>
        /// Clears the keys.
        /// </summary>
        /// <returns>A status message.</returns>
        public string ClearKeys()
        {
            // Any exception is caught and its message returned as the status text, so callers
            // always receive a string and never an exception from this method.
            try
            {
                SSGlobals.DataKeyCache.Clear();
                return "All keys has been cleared from DataKeyCache";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Clears the keys for an account.
        /// </summary>
        /// <returns>A status message.</returns>
        public string ClearKey(string accountGuid)
        {
            try
            {
                // Both key forms are removed: the account GUID as given, and the hex text of its
                // SHA-1 hash. The success message is returned whether or not either entry existed.
                SSGlobals.DataKeyCache.RemoveSafe(accountGuid);
                SSGlobals.DataKeyCache.RemoveSafe(Conversion.ToHex(Conversion.ToSHA1Hash(accountGuid)));
                return "Keys for account " + accountGuid + " has been removed from DataKeyCache";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Gets the telemetry.
        /// </summary>
        /// <returns>The telemetry.</returns>
        /// <param name="allowStats">If set to <c>true</c> allow stats.</param>
        public override Telemetry GetTelemetry(bool allowStats)
        {
            // Starts from the base telemetry, then adds the storage volumes' drive formats. The
            // mirror address is added only when mirroring is enabled.
            Telemetry telemetry = TelemetryHelper.GetTelemetry(allowStats);
            telemetry.DriveFormats = GetDriveFormats();
            if (SSGlobals.Settings.MirroringEnabled)
            {
                telemetry.Resources.MirrorServer = SSGlobals.Settings.MirrorIPAndPort;
            }
            return telemetry;
        }

        /// <summary>
        /// Gets the drive formats.
        /// </summary>
        /// <returns>The drive formats.</returns>
        private static string GetDriveFormats()
        {
            var driveFormats = new List<string>();
            // Each storage volume is checked for accessibility first, and an exception from that
            // check leaves GetTelemetry. Volumes whose drive info is null are skipped, and the
            // remaining formats are joined by ToCSV.
            foreach (string folder in SSGlobals.Settings.StorageVolumes)
            {
                Storage.VerifyFolderAccessibility(folder);
                var drive = Storage.GetDriveInfo(folder);
                if (drive != null)
                {
                    driveFormats.Add(drive.DriveFormat);
                }
            }
            return driveFormats.ToCSV();
        }

        /// <summary>
        /// Sets the keys.
        /// </summary>
        /// <param name="keys">Keys.</param>
        public void SetKeys(Dictionary<string, byte[]> keys)
        {
            SSGlobals.DataKeyManager.SetKeys(keys);
            _logger.Info(Resources.Keys_updated);
        }

        /// <summary>
        /// Gets the keys.
        /// </summary>
        /// <returns>The keys.</returns>
        public override Dictionary<string, byte[]> GetKeys(CallContext callContext)
        {
            _logger.Info(Resources.Keys_retrieved);
            // Keys are looked up for the calling user's name, and the result then passes through
            // SPUtils.RemoveUserKeys before being returned.
            Dictionary<string, byte[]> keys = SSGlobals.DataKeyManager.GetKeys(callContext.UserName);
            return SPUtils.RemoveUserKeys(keys);
        }

        /// <summary>
        /// Gets the mirror credentials.
        /// </summary>
        /// <returns>The mirror credentials.</returns>
        public MirrorCredentials GetMirrorCredentials()
        {
            var settings = SSGlobals.Settings;

            // Password stays unset unless the mirror user differs from "admin", where SameText
            // decides the comparison.
            var credentials = new MirrorCredentials
            {
                Enabled = settings.MirroringEnabled,
                IP = settings.MirrorIP,
                Port = settings.MirrorPort,
                MirrorGuid = settings.MirrorServerGuid,
                User = settings.MirrorUser
            };

            // don't return the admin password..
            if (!settings.MirrorUser.SameText("admin"))
            {
                credentials.Password = settings.MirrorPassword;
            }

            return credentials;
        }

        /// <summary>
        /// Invokes the IStorageServerService.CreateSnapshotSession() method.
        /// </summary>
        /// <param name="accountGuid">The Guid of the account associated with the snapshot.</param>
        /// <param name="totalSize">The size of the snapshot to be uploaded.</param>
        /// <param name="snapshotDate">The date of the snapshot.</param>
        public SPHttpSnapshotSession CreateSnapshotSession(string accountGuid, long totalSize, string snapshotDate)
        {
            // This check runs first, so a 409 is raised before any folder lookup, space check or
            // session creation.
            VerifySnapshotIsNotBeingImported(accountGuid, snapshotDate);

            var callContext = Globals.CallContext;
            var request = callContext.Request;

            var uploadFolder = GetUploadFolder(accountGuid, totalSize, snapshotDate);

            // The session lifetime comes from the SnapshotTtl app setting in minutes. The default
            // of 1440 gives a 24-hour session.
            var ttl = TimeSpan.FromMinutes(AppDotConfig.GetAppSetting("SnapshotTtl", 1440));

            // Create session
            var session = (SPHttpSnapshotSession)CreateSPSession(HttpSessionType.PutSnapshotSession, ttl);
            session.AccountGuid = accountGuid;
            session.BackupDate = snapshotDate;
            session.TotalSize = totalSize;
            // An existing snapshot folder is reused as is. Otherwise the session gets its own
            // folder: the session name plus the pending suffix, placed under the chosen base path.
            session.FolderLocation = uploadFolder.isCompleted ? uploadFolder.folder : Formatting.CombinePath(uploadFolder.folder, session.SessionName + Resources.pending);
            session.SessionKey = null;
            session.QueryString = null;
            session.Location = "https://" + request.Host + "/sys/accounts/data/snapshots";

            // Save the new session
            SessionManager.SaveSession(session);
            return session;
        }


        private static void VerifySnapshotIsNotBeingImported(string accountGuid, string snapshotDate)
        {
            var taskManager = SSFactory.Instance.CreateTaskManager<SPTaskManager>();
            // A task counts as a match when its AccountGuid parameter contains accountGuid as a
            // substring and its SnapshotDate parameter equals snapshotDate exactly. Missing
            // parameters are treated as empty strings.
            var alreadyBeingImported = taskManager.GetTasks<StorageServerTasks>().Any(t => t.Parameters.GetValueOrDefault("AccountGuid", string.Empty).Contains(accountGuid) && snapshotDate == t.Parameters.GetValueOrDefault("SnapshotDate", string.Empty));
            if (alreadyBeingImported)
            {
                throw new HttpException(409, Properties.Resources.SnapshotCurrentlyBeingImported);
            }
        }


        internal (string folder, bool isCompleted) GetUploadFolder(string accountGuid, long totalSize, string snapshotDate)
        {
            _logger.Debug(Resources.Verifying_snapshot_is_allowed);

            string path = null;
            // The account is resolved first, so an invalid account fails with 400 or 403 before
            // any disk or space check.
            string folder = GetAccountGuidPath(accountGuid);
            
            _logger.Trace(Resources.Account_is_valid);

            // Determine the destination folder by ensuring it has enough space

            string[] possiblePaths =
            {
                SSGlobals.Settings.SnapshotImportFolder,
                Path.Combine(folder, Properties.Resources.Temp_UploadedSnapshots)
            };

            // The two candidate bases are tried in order, import folder first and then the
            // account's temporary upload folder, and the first existing folder wins.
            foreach (string possiblePath in possiblePaths)
            {
                // The candidate's name is "<accountGuid>-<snapshotDate>". Because both parts come
                // from the caller, the check below skips any candidate that resolves outside its
                // base, for example one whose snapshotDate holds "..\" segments.
                string candidate = Formatting.CombinePath(possiblePath, accountGuid + "-" + snapshotDate);
                if (!IsInsideFolder(possiblePath, candidate))
                {
                    continue;
                }

                // An existing folder means an upload was already placed there, so it is returned
                // flagged as completed.
                if (Storage.FileSystem.Exists(candidate))
                {
                    path = candidate;
                    return (path, true);
                }
            }

            // Here the result is a base folder, not a candidate. CreateSnapshotSession then adds
            // the per-session pending folder name to it.
            path = FindPathWithEnoughSpace(totalSize, possiblePaths);
            if (path == null)
            {
                throw new HttpException(413, Resources.Insufficient_space);
            }

            _logger.Debug(Resources.Sufficient_space);
            _logger.Debug(Resources.Snapshot_allowed);
            return (path, false);
        }

        private static bool IsInsideFolder(string baseFolder, string path)
        {
            // An empty base folder is treated as the current directory, and both paths are made
            // absolute before they are compared.
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            string full = Path.GetFullPath(path);
            // A trailing separator is added so that "C:\data" does not count as a prefix of
            // "C:\data2\x". As a result, a path equal to the base itself also returns false.
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()) && !root.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }
            // The prefix comparison ignores case.
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Gets the account GUID path.
        /// </summary>
        public string GetAccountGuidPath(string account)
        {
            // A null, empty or whitespace-only account gives 400.
            if (string.IsNullOrWhiteSpace(account))
            {
                throw new HttpException(400, Resources.Account_invalid_or_missing);
            }

            var accountManager = AccountManager;
            string accountGuid;
            Guid guid;

            // Get the account from the account GUID of group\account name
            if (!Guid.TryParse(account, out guid))
            {
                _logger.Info(Resources.Account_argument_is_Group_and_Name);
                // A non-GUID argument must have the form group\name. With fewer than two segments
                // a 400 is returned.
                string[] segments = account.Split(new[] { Resources.backslash }, StringSplitOptions.RemoveEmptyEntries);
                if (segments.Length < 2)
                {
                    throw new HttpException(400, Resources.Account_invalid_or_missing);
                }
                accountGuid = accountManager.GetAccountGuid(segments[0], segments[1]);
            }
            else
            {
                _logger.Trace(Resources.Account_argument_is_Guid);
                // A parseable GUID is used as the caller wrote it, without reformatting.
                accountGuid = account;
            }

            // Verify that the account storage folder is accessible and exists.
            if (accountGuid == null)
            {
                throw new HttpException(403, Resources.Account_does_not_have_a_storage_folder_on_this_server.FormatWith(string.Empty));
            }

            // Forward slashes in the account directory are replaced with backslashes, and the
            // folder must exist on this server or the call fails with 403.
            string storageFolder = accountManager.GetAccountDirectory(accountGuid).Replace(Resources.slash, Resources.backslash);

            if (!Directory.Exists(storageFolder))
            {
                throw new HttpException(403, Resources.Account_does_not_have_a_storage_folder_on_this_server.FormatWith(string.Empty));
            }

            return storageFolder;
        }

        /// <summary>
        /// Finds a path that contains the enough space.
        /// </summary>
        internal string FindPathWithEnoughSpace(long fileSize, IEnumerable<string> possiblePaths)
        {
            // Converts the gigabyte setting to bytes. The 1024L literal makes the product long so
            // it cannot overflow int; 5 GB becomes 5,368,709,120 bytes.
            long minFreeSpaceBytes = SSGlobals.Settings.StorageVolumeMinFreeSpaceGB * 1024L * 1024 * 1024;

            foreach (string possiblePath in possiblePaths)
            {
                // Ensure the path is accessible.
                try
                {
                    // A path that fails the accessibility check is logged and skipped instead of
                    // stopping the search.
                    Storage.VerifyFolderAccessibility(possiblePath);
                }
                catch (Exception ex)
                {
                    _logger.Warn(ex, "The '" + possiblePath + "' folder is invalid or the service account does not have rights to the folder");
                    continue;
                }

                // Free space is read from the drive holding the path's root. Paths with no root,
                // such as relative ones, are skipped.
                string possiblePathRoot = Path.GetPathRoot(possiblePath);
                if (!String.IsNullOrEmpty(possiblePathRoot))
                {
                    SPDriveInfo driveInfo = Storage.GetDriveInfo(possiblePathRoot);
                    if (driveInfo != null)
                    {
                        // Ensure the drive has enough space available.
                        if (fileSize <= driveInfo.AvailableFreeSpace - minFreeSpaceBytes)
                        {
                            // Directory path has been found
                            return possiblePath;
                        }

                        _logger.Warn(Resources.Drive_has_insufficient_space, possiblePathRoot);
                    }
                }
            }

            // Returns null when no path qualifies, and GetUploadFolder turns that into a 413.
            return null;
        }
    }
}
