/*
 * Reads backup accounts and pushes their settings to the storage server that holds them.
 * GetAccountInfo finds an account's info row by GUID, and UpdateAccountSettingsOnSS uses its
 * server and group to send a settings dictionary through an ISSAccountService proxy. ChangeKey
 * checks the old key and the user key, saves a new fixed key and clears the data key manager's key
 * for the account. It then sends the settings with the new key. BuildClientMessage returns the
 * group message of an account's backup group.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Garmevan.StoragePlatform.AccountServer.DataAccess;
using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.Comm.Sys.Accounts;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.BackupClient;

using NLog;

namespace Garmevan.StoragePlatform.AccountServer
{
    /// <summary>
    /// Reads backup accounts with their group and storage server, and sends their settings to the storage server that
    /// holds them (ISSAccountService, as the server's admin).
    /// </summary>
    public class BackupAccountHelper : IBackupAccountHelper
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly IASDataKeyManager dataKeyManager;

        public BackupAccountHelper(IASDataKeyManager dataKeyManager)
        {
            this.dataKeyManager = dataKeyManager;
        }

        /// <inheritdoc />
        public IBackupAccountInfo GetAccountInfo(string accountGuid)
        {
            // Looks the row up by the Guid column; IsNew means no row matched, and the caller gets
            // null.
            var info = new BackupAccountInfo(BackupAccountInfo.Columns.Guid, accountGuid);
            return info.IsNew ? null : info;
        }

        /// <inheritdoc />
        public bool UpdateAccountSettingsOnSS(IBackupAccountInfo accountInfo, ref IBackupAccount account, ref SPResponseCode ret, byte[] userKey = null)
        {
            // Failures report through ret as well as the return value: a missing account gives
            // AccountNotFound, and a missing host or port 0 gives NoOnlineStorageServers.
            if (accountInfo == null || account == null)
            {
                ret = SPResponseCode.AccountNotFound;
                return false;
            }

            if (string.IsNullOrEmpty(accountInfo.StorageServer) || accountInfo.StorageServerPort == 0)
            {
                ret = SPResponseCode.NoOnlineStorageServers;
                return false;
            }

            // Numbers are written with the invariant culture, so the storage server reads the same
            // digits whatever the local culture is.
            var settings = new Dictionary<string, string>
            {
                { "AccountGuid", account.Guid },
                { "AccountName", account.AccountName },
                { "AccountId", account.Id.ToString(CultureInfo.InvariantCulture) },
                { "GroupId", account.BackupGroupId.ToString(CultureInfo.InvariantCulture) },
                { "GroupName", accountInfo.BackupGroup },
                { "HomeServerGuid", accountInfo.StorageServerGuid },
                { "Generation", account.Generation.ToString(CultureInfo.InvariantCulture) },
                { "FixedKey", account.FixedKey }
            };

            string host = accountInfo.StorageServer;
            int port = accountInfo.StorageServerPort;
            try
            {
                using (var proxy = SPProxyFactory.Instance.GetProxy<ISSAccountService>(host, port, "admin", ASGlobals.GetAdminPassword(host, port)))
                {
                    // ret is whatever code the storage server answers; userKey, null by default,
                    // goes along unchanged.
                    ret = proxy.UpdateAccountSettings(settings, userKey);
                }
            }
            catch (Exception e)
            {
                // Any failure to reach or call the server becomes ServerCommsError with false,
                // instead of an exception for the caller.
                logger.Warn(e, "Could not update the settings of account {0} on StorageServer {1}:{2}", account.Guid, host, port);
                ret = SPResponseCode.ServerCommsError;
                return false;
            }

            return ret == SPResponseCode.OK;
        }

        /// <inheritdoc />
        public SPResponseCode ChangeKey(BackupAccount account, byte[] userKey, byte[] oldKey, byte[] newKey)
        {
            if (account == null || account.IsNew)
            {
                return SPResponseCode.AccountNotFound;
            }

            // Both keys must pass: oldKey must match the stored fixed key, and userKey must unlock
            // the data key, which is needed to build the new fixed key.
            if (!SPUtils.CheckUserKey(account.FixedKey, account.Guid, oldKey) ||
                !dataKeyManager.TryGetDataKey(null, account.Guid, userKey, out byte[] dataKey))
            {
                return SPResponseCode.IncorrectUserKeySupplied;
            }

            // The new fixed key binds the same data key to newKey, so the data itself needs no
            // re-encryption.
            account.FixedKey = SPUtils.GetFixedKey(account.Guid, newKey, dataKey);
            account.ModifiedOn = DateTime.UtcNow;
            // The new key is saved and the cached key cleared before the storage server is told. A
            // failed server update still leaves the new key in the database, and the returned code
            // then reports that failure.
            account.Save();
            dataKeyManager.ClearKey(account.Guid);

            IBackupAccount changed = account;
            SPResponseCode ret = SPResponseCode.OK;
            // The account is read again for its info, and newKey is sent as the user key. Only the
            // storage server's answer becomes the result.
            UpdateAccountSettingsOnSS(GetAccountInfo(account.Guid), ref changed, ref ret, newKey);
            return ret;
        }
            /// <inheritdoc />
        public System.Text.StringBuilder BuildClientMessage(BackupAccountInfoX accountInfo)
        {
            var message = new System.Text.StringBuilder();
            // A null or unsaved account gives an empty builder, not null.
            if (accountInfo == null || accountInfo.IsNew)
            {
                return message;
            }

            using (var db = new Models.StoragePlatformEntities())
            {
                // Only the group message column is read. A missing group or an empty message
                // leaves the builder empty.
                var groupMessage = db.BackupGroup.Where(g => g.Id == accountInfo.BackupGroupId).Select(g => g.GroupMessage).FirstOrDefault();
                if (!string.IsNullOrEmpty(groupMessage))
                {
                    message.Append(groupMessage);
                }
            }

            return message;
        }
    }
}
