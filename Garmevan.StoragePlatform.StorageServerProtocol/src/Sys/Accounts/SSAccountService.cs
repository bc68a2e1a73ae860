/*
 * Exposes account-level operations for a storage server, mostly by passing them to four injected
 * collaborators: the account, task, mirror and account-upgrade managers. When CommsTestFlag is
 * set, most methods first check their arguments against fixed test values and throw on a mismatch.
 * Some of them then return a canned result without doing any work. Others (UpdateAccountSettings,
 * UpdateAccountsSettings, UpdateAccount) go on to make the real call anyway. Only ChangeAccountKey
 * works on the account directory itself: it recovers the data key with a supplied old key, then
 * rewrites the stored fixed key using the new key.
 */
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.StorageServer.Interface;
using Garmevan.StoragePlatform.StorageServer.Structs;
using Garmevan.StoragePlatform.StorageServerProtocol.Properties;
using NLog;
using Renvinex.Utilities.Strings;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Garmevan.StoragePlatform.Indexing;
using Garmevan.StoragePlatform.Comm.Sys.Accounts;
using Garmevan.StoragePlatform.StorageServer;
using Garmevan.StoragePlatform.Common.BackupClient;
using Garmevan.StoragePlatform.Common.Exceptions;
using Renvinex.Utilities;

namespace Garmevan.StoragePlatform.StorageServerProtocol.Sys.Accounts
{
    public class SSAccountService : ISSAccountService
    {
        private IMirrorManager MirrorManager { get; }
        private ISSTaskManager TaskManager { get; }
        private IAccountManager AccountManager { get; }
        private IAccountUpgradeHelper AccountUpgradeHelper { get; }

        public SSAccountService(IMirrorManager mirrorManager, ISSTaskManager taskManager, IAccountManager accountManager, IAccountUpgradeHelper accountUpgradeHelper)
        {
            MirrorManager = mirrorManager;
            TaskManager = taskManager;
            AccountManager = accountManager;
            AccountUpgradeHelper = accountUpgradeHelper;
        }

        /// <summary>
        /// When true, methods run their argument checks against fixed test values; MoveAccount,
        /// DeleteAccount, ChangeAccountKey, SetAccountGuids, GetAccountStatus and GetBackupDates
        /// then skip their normal work.
        /// </summary>
        public bool CommsTestFlag { get; set; }

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public List<string> GetFolders(string path, string searchPattern, SearchOption option)
        {
            // Any ".." substring is rejected before the path is mapped to an account directory, so
            // parent-directory segments never reach GetAccountDirectory; a name such as "a..b" is
            // refused too.
            if (path.Contains(".."))
            {
                throw new IOException(Resources.Invalid_path_specified);
            }

            var accountDirectory = AccountManager.GetAccountDirectory(path);
            if (Directory.Exists(accountDirectory))
            {
                return new List<string>(Directory.GetDirectories(accountDirectory, searchPattern, option));
            }

            // A missing account directory gives an empty list rather than an error.
            return new List<string>(0);
        }

        public SPResponseCode UpdateAccountSettings(Dictionary<string, string> settings, byte[] userKey)
        {
            // In test mode a missing "AccountGuid" key makes the indexer throw
            // KeyNotFoundException; a passing check still falls through to the real update below.
            if (CommsTestFlag)
            {
                if (!(settings["AccountGuid"].Equals(Constants.TestGuid) && userKey.FromUtf8().Equals("password")))
                {
                    throw new System.Exception("Account settings not correct");
                }
            }

            return AccountManager.UpdateAccountSettings(settings, userKey, true);
        }

        public void UpdateAccountsSettings(string[] settings)
        {
            if (CommsTestFlag)
            {
                // Only the first entry is parsed and checked, with case-insensitive names; the
                // whole array is still forwarded.
                Dictionary<string, string> nvc = settings[0].ToNameValueList(StringComparer.OrdinalIgnoreCase);
                if (!nvc["AccountGuid"].Equals(Constants.TestGuid))
                {
                    throw new System.Exception("Account settings not correct");
                }
            }

            AccountManager.UpdateSettingsForMultipleAccounts(settings);
        }

        public void MoveAccount(string storageServer, string account)
        {
            if (CommsTestFlag)
            {
                if (!storageServer.Equals("server:port") || !account.Equals(Constants.TestGuid))
                {
                    throw new System.Exception("MoveAccount params not correct");
                }
                return;
            }

            // The move is only queued, with the target server passed as the task parameter, so
            // this returns before the account has moved.
            TaskManager.QueueTask(StorageServerTasks.MoveAccount, account, new Dictionary<string, string> { { "StorageServer", storageServer } });
        }

        public void DeleteAccount(string account)
        {
            if (CommsTestFlag)
            {
                if (!account.Equals(Constants.TestGuid))
                {
                    throw new Exception("Account guid not correct");
                }
                return;
            }
            // A TaskConflictException from queuing is logged at debug level and swallowed, so the
            // caller sees a normal return.
            try
            {
                TaskManager.QueueTask(StorageServerTasks.DeleteAccount, account);
            }
            catch (TaskConflictException ex)
            {
                _logger.Debug(ex);
            }

        }

        public SPResponseCode ChangeAccountKey(string accountGuid, byte[] oldKey, byte[] oldKey2, byte[] newKey)
        {
            // Test mode never touches disk: it returns OK only when the GUID and both old keys
            // match the test values, otherwise AuthError.
            if (CommsTestFlag)
            {
                if (accountGuid.Equals(Constants.TestGuid) && oldKey.FromUtf8().Equals("oldkey") && oldKey2.FromUtf8().Equals("oldkey2"))
                {
                    return SPResponseCode.OK;
                }
                return SPResponseCode.AuthError;
            }

            string accountDirectory = AccountManager.GetAccountDirectory(accountGuid);
            // Without an account directory there is nothing to rekey, so AccountNotFound is
            // returned before any settings file is read or created.
            if (!Directory.Exists(accountDirectory))
            {
                _logger.Warn(Resources.Unable_to_change_encryption_key_for_non_existent_account_x, accountGuid);
                return SPResponseCode.AccountNotFound;
            }

            string settingsFile = accountDirectory.CombinePath("Settings.txt");
            var settings = AccountSettings.GetOrCreate(settingsFile, accountGuid);

            // The current fixed key is tried against oldKey first and against oldKey2 only if that
            // fails; dataKey comes from whichever succeeds. For example, a wrong oldKey with a
            // correct oldKey2 still proceeds, while a wrong oldKey with a null oldKey2 returns
            // AuthError.
            if (!SPUtils.TryGetDataKey(settings.FixedKey, accountGuid, oldKey, out var dataKey, out var _))
            {
                if (oldKey2 != null)
                {
                    if (!SPUtils.TryGetDataKey(settings.FixedKey, accountGuid, oldKey2, out dataKey, out _))
                    {
                        _logger.Warn(Resources.Unable_to_change_encryption_key_for_account_x_since_the_current_value_does_not_match_the_supplied_value, settings.AccountGroup, settings.AccountName ?? accountGuid);
                        return SPResponseCode.AuthError;
                    }
                }
                else
                {
                    _logger.Warn(Resources.Unable_to_change_encryption_key_for_account_x_since_the_current_value_does_not_match_the_supplied_value, settings.AccountGroup, settings.AccountName ?? accountGuid);
                    return SPResponseCode.AuthError;
                }
            }

            // The new fixed key is built from the account GUID, the new key and the recovered data
            // key; settings are saved only after one of the old keys has verified.
            settings.FixedKey = SPUtils.GetFixedKey(accountGuid, newKey, dataKey);
            settings.SaveToFile(settingsFile);

            _logger.Info(Resources.Encryption_key_for_account_x_has_been_changed, settings.AccountGroup, settings.AccountName ?? accountGuid);

            return SPResponseCode.OK;
        }

        public void SetAccountGuids(string nameGuidLookup)
        {
            if (CommsTestFlag)
            {
                Dictionary<string, string> settings = nameGuidLookup.ToNameValueList(StringComparer.OrdinalIgnoreCase);
                // Test mode requires the "name" entry (case-insensitive key) to equal the test
                // GUID and then returns without upgrading anything.
                if (!settings["name"].Equals(Constants.TestGuid))
                {
                    throw new System.Exception("nameGuidLookup param not correct");
                }
                return;
            }
            AccountUpgradeHelper.UpgradeLegacyAccounts(nameGuidLookup);
        }

        public List<string> GetMirrorAccounts(CallContext callContext)
        {
            return MirrorManager.GetMirrorAccounts(callContext);
        }

        public MirrorAccountStatus GetAccountStatus(string accountGuid)
        {
            if (CommsTestFlag)
            {
                // Test mode returns a canned status with AccountVer 1 instead of asking the mirror
                // manager.
                return new MirrorAccountStatus { AccountVer = 1 };
            }
            return MirrorManager.GetMirrorAccountStatus(accountGuid);
        }

        public IEnumerable<string> GetLegacyAccounts()
        {
            return AccountUpgradeHelper.GetLegacyAccounts();
        }

        public List<DateTime> GetBackupDates(string accountGuid)
        {
            if (CommsTestFlag)
            {
                // Test mode returns a single entry holding the current local time.
                return new List<DateTime> {DateTime.Now};
            }

            var accountDirectory = AccountManager.GetAccountDirectory(accountGuid);
            var backupsDir = accountDirectory.CombinePath("Backups");
            // Backups are read from the "Backups" folder under the account directory; only each
            // backup's Date is returned, in the order GetBackups yields them.
            var backups = BackupInfo.GetBackups(backupsDir, null, true, true, false, true, false);

            return new List<DateTime>(backups.Select(backup => backup.Date));
        }

        public void UpdateAccount(CallContext callContext, string accountGuid, byte[] dataKey, string settings, string localSettings)
        {
            if (CommsTestFlag)
            {
                // In test mode every argument must match (key, settings AccountGuid, local
                // settings AccountType of "Backup"); a passing check still falls through to the
                // real update.
                if (!accountGuid.Equals(Constants.TestGuid) || !dataKey.FromUtf8().Equals("password") ||
                    !settings.ToNameValueList()["AccountGuid"].Equals(Constants.TestGuid) || !localSettings.ToNameValueList()["AccountType"].Equals("Backup"))
                {
                    throw new Exception("Params not correct");
                }
            }

            AccountUpgradeHelper.UpdateAccount(callContext, accountGuid, dataKey, settings, localSettings);
        }

        /// <summary>
        /// Nothing is held that needs releasing, so disposal does nothing.
        /// </summary>
        public void Dispose() { }
    }
}
