/*
 * Keeps the backup accounts: deletion, passwords, renaming, notes and enabled flags, each
 * addressed by account guid or by group and name. Lookups by name go through Find, which sees only
 * accounts that are not deleted. Every change ends in Save, which stamps ModifiedOn, stores the
 * row and writes an audit entry with the caller's address and user. Deletion and renaming also
 * reach the account's storage server and clear the legacy mapper's account cache.
 */
using System;
using System.Linq;

using Garmevan.StoragePlatform.AccountServer.DataAccess;
using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.Comm.Sys.Accounts;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.BackupClient;

using NLog;

using Renvinex.Utilities.Strings;

using SubSonic;

namespace Garmevan.StoragePlatform.AccountServer
{
    /// <summary>
    /// The backup accounts (table BackupAccount). Passwords are kept as the Base64 SHA-1 hash of their legacy bytes, as
    /// the client login checks them; changes are audited with the caller (AuditBackupAccount).
    /// </summary>
    public partial class AccountManager : IAccountManager
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly IBackupAccountHelper backupAccountHelper;
        private readonly ILegacyMapper legacyMapper;

        public AccountManager(IBackupAccountHelper backupAccountHelper, ILegacyMapper legacyMapper)
        {
            this.backupAccountHelper = backupAccountHelper;
            this.legacyMapper = legacyMapper;
        }

        /// <summary>The stored form of a password.</summary>
        public static string HashPassword(string password)
        {
            // Stored and compared as Base64 text, so VerifyPassword and IsUserPassword match by
            // plain string equality.
            return Convert.ToBase64String(password.ToLegacySHA1Hash());
        }

        /// <inheritdoc />
        public void DeleteAccount(string accountGuid)
        {
            var account = new BackupAccount(accountGuid);
            if (account.IsNew || account.Deleted)
            {
                throw new ArgumentException("There is no account " + accountGuid);
            }

            var info = backupAccountHelper.GetAccountInfo(accountGuid);
            // The storage server is told only when the account info names a server and a non-zero
            // port. If that call throws, the row is not marked deleted.
            if (!string.IsNullOrEmpty(info?.StorageServer) && info.StorageServerPort != 0)
            {
                string host = info.StorageServer;
                int port = info.StorageServerPort;
                using (var proxy = SPProxyFactory.Instance.GetProxy<ISSAccountService>(host, port, "admin", ASGlobals.GetAdminPassword(host, port)))
                {
                    proxy.DeleteAccount(accountGuid);
                }
            }

            // The row is kept and only flagged, so Find and the account list skip it. The audit
            // records the old name as the old value and empty text as the new one.
            account.Deleted = true;
            Save(account, "Deleted", account.AccountName, string.Empty);
            legacyMapper.ClearAccountCache();
            logger.Info("Account {0} deleted", account.AccountName);
        }

        /// <inheritdoc />
        public bool VerifyPassword(string accountGuid, string password)
        {
            var account = new BackupAccount(accountGuid);
            // An unknown guid or a null password gives false rather than an exception.
            return !account.IsNew && password != null && account.PasswordHash == HashPassword(password);
        }

        /// <inheritdoc />
        public void ChangePassword(string accountGuid, string oldPassword, string newPassword)
        {
            if (!VerifyPassword(accountGuid, oldPassword))
            {
                throw new ApplicationException(SPResponseCode.PasswordIncorrect.GetDescription());
            }

            // SetPassword hashes and saves the new password. Its audit gets null old and new
            // values, so neither hash is logged.
            SetPassword(new BackupAccount(accountGuid), newPassword);
        }

        /// <inheritdoc />
        public bool IsUserPassword(int groupId, string userName, string password)
        {
            var account = Find(groupId, userName);
            return account != null && password != null && account.PasswordHash == HashPassword(password);
        }

        /// <inheritdoc />
        public void OverrideUserPassword(int groupId, string userName, string newPassword)
        {
            var account = Find(groupId, userName) ?? throw new ArgumentException("There is no account " + userName);
            SetPassword(account, newPassword);
        }

        /// <inheritdoc />
        public void RenameAccount(string accountGuid, string newName)
        {
            var account = new BackupAccount(accountGuid);
            if (account.IsNew)
            {
                throw new ArgumentException("There is no account " + accountGuid);
            }

            // The new name must be free among the live accounts of the same group.
            if (Find(account.BackupGroupId, newName) != null)
            {
                throw new ArgumentException(SPResponseCode.AccountAlreadyExists.GetDescription() + ": " + newName);
            }

            var oldName = account.AccountName;
            account.AccountName = newName;
            Save(account, "AccountName", oldName, newName);
            legacyMapper.ClearAccountCache();

            // The storage server keeps the account's name in its settings.
            IBackupAccount changed = account;
            SPResponseCode ret = SPResponseCode.OK;
            // By now the rename is saved and the cache cleared. A failure here is only logged with
            // the response code, so the call still succeeds.
            if (!backupAccountHelper.UpdateAccountSettingsOnSS(backupAccountHelper.GetAccountInfo(accountGuid), ref changed, ref ret))
            {
                logger.Warn("Account {0} renamed to {1}; its StorageServer was not told: {2}", oldName, newName, ret);
            }
        }

        /// <inheritdoc />
        public int? ClientProtocolVersion(string accountGuid)
        {
            var account = new BackupAccount(accountGuid);
            // An unknown guid gives null.
            return account.IsNew ? null : account.ClientProtocolVersion;
        }

        /// <inheritdoc />
        public void UpdateNote(string accountGuid, string notes)
        {
            var account = new BackupAccount(accountGuid);
            if (account.IsNew)
            {
                throw new ArgumentException("There is no account " + accountGuid);
            }

            var old = account.Notes;
            account.Notes = notes;
            Save(account, "Notes", old, notes);
        }

        /// <inheritdoc />
        public void SetAccountEnabled(int groupId, string[] userNames, bool enabled, bool backupEnabled)
        {
            // Names not found in the group are skipped without an error, and flags that already
            // match are not saved.
            foreach (var userName in userNames)
            {
                var account = Find(groupId, userName);
                if (account == null)
                {
                    continue;
                }

                // Disabled equal to enabled means the state differs from the request: enabled true
                // with Disabled true sets Disabled to false and audits "Enabled" as false to true.
                if (account.Disabled == enabled)
                {
                    account.Disabled = !enabled;
                    Save(account, "Enabled", !enabled, enabled);
                }

                if (account.BackupEnabled != backupEnabled)
                {
                    account.BackupEnabled = backupEnabled;
                    Save(account, "BackupEnabled", !backupEnabled, backupEnabled);
                }
            }
        }

        private static BackupAccount Find(int groupId, string userName)
        {
            // Applies three equality filters and returns the first live match, or null when there
            // is none.
            return new BackupAccountCollection().Where(BackupAccount.Columns.BackupGroupId, groupId)
                .Where(BackupAccount.Columns.AccountName, userName)
                .Where(BackupAccount.Columns.Deleted, false)
                .Load()
                .FirstOrDefault();
        }

        private static void SetPassword(BackupAccount account, string newPassword)
        {
            account.PasswordHash = HashPassword(newPassword);
            Save(account, "Password", null, null);
        }

        private static void Save(BackupAccount account, string action, object oldValue, object newValue)
        {
            // ModifiedOn is set in UTC before the row is stored, and the audit uses the stored
            // row's Id. Without a call context, the audit gets a null address and user.
            account.ModifiedOn = DateTime.UtcNow;
            account.Save();
            var callContext = Globals.ExistingCallContext;
            BackupAccount.Audit(account.Id, oldValue, newValue, callContext?.RemoteAddress, callContext?.UserName, action);
        }
    }
}
