using System;
using System.IO;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.StorageServer.Interface;
using Garmevan.StoragePlatform.StorageServer.Properties;
using NLog;
using Renvinex.Utilities;
using Renvinex.Utilities.Settings;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.StorageServer
{
    /// <summary>
    /// Deletes the account folders that the Delete task moved to a volume's ToDelete folder, once
    /// they have been kept there for the hours their deletion asked for.
    /// </summary>
    public class DeleteAccountsHelper : IDeleteAccountsHelper
    {
        /// <summary>Name of the folder, on each volume, that deleted accounts wait in.</summary>
        public const string ToDeleteFolderName = "ToDelete";

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public void CheckToDelete()
        {
            int deleted = 0;
            foreach (string volume in SSGlobals.Settings.StorageVolumes ?? new string[0])
            {
                deleted += DeleteAccounts(volume.CombinePath(ToDeleteFolderName));
            }

            if (deleted > 0)
            {
                logger.Info(Resources.Removed_x_from_ToDelete_folder_and_unused_Mirror_accounts, deleted.QuantStr("account"));
            }
        }

        /// <summary>Deletes the account folders under path whose time is up; returns how many were deleted.</summary>
        public int DeleteAccounts(string path)
        {
            if (!Directory.Exists(path))
            {
                return 0;
            }

            int deleted = 0;
            foreach (string accountDir in Directory.GetDirectories(path))
            {
                var localSettings = new LocalSettings(accountDir.CombinePath("LocalSettings.txt"));
                bool isMirrorServer = !localSettings.MirrorUser.IsNullOrEmpty();
                int hours = isMirrorServer ? localSettings.HoursToKeepDeletedAccountsOnMirror : localSettings.HoursToKeepDeletedAccounts;
                if (hours < 0)
                {
                    hours = GetHoursToKeepDeletedAccount(localSettings.DeleteReason, isMirrorServer);
                }

                // The Delete task stamps the folder when it moves it here.
                if (DateTime.UtcNow - Directory.GetLastWriteTimeUtc(accountDir) < TimeSpan.FromHours(hours))
                {
                    continue;
                }

                try
                {
                    logger.Info(Resources.Deleting_account_x, Path.GetFileName(accountDir));
                    Renvinex.Utilities.Storage.FileSystem.DeleteDirectory(accountDir);
                    deleted++;
                }
                catch (Exception e)
                {
                    logger.Warn(e, Resources.Housekeeping_Could_not_delete_x, accountDir);
                }
            }

            return deleted;
        }

        /// <summary>
        /// Hours a deleted account is kept (app settings HoursToKeepDeletedAccounts and
        /// HoursToKeepDeletedAccountsOnMirror); an account that moved away is not kept.
        /// </summary>
        public int GetHoursToKeepDeletedAccount(DeleteReason reason, bool isMirrorServer)
        {
            if (reason == DeleteReason.Move || reason == DeleteReason.AccountMoved)
            {
                return 0;
            }

            return isMirrorServer
                ? AppDotConfig.GetAppSetting("HoursToKeepDeletedAccountsOnMirror", 168)
                : AppDotConfig.GetAppSetting("HoursToKeepDeletedAccounts", 168);
        }
    }
}
