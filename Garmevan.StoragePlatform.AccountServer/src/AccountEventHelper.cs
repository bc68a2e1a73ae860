/*
 * Switches an account's enabled and backup flags by GUID. A real change is saved and audited, with
 * the caller's address and name when a call context exists.
 */
using System;

using Garmevan.StoragePlatform.AccountServer.DataAccess;
using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.Common;

namespace Garmevan.StoragePlatform.AccountServer
{
    /// <summary>Changes of an account that its client asks for, audited with the caller (AuditBackupAccount).</summary>
    public partial class AccountEventHelper : IAccountEventHelper
    {
        /// <inheritdoc />
        public void SetAccountEnabled(string accountGuid, bool enabled)
        {
            // Enabled is stored inverted as Disabled, so both the getter and the setter negate it.
            Change(accountGuid, "Enabled", account => !account.Disabled, (account, value) => account.Disabled = !value, enabled);
        }

        /// <inheritdoc />
        public void SetBackupEnabled(string accountGuid, bool enabled)
        {
            Change(accountGuid, "BackupEnabled", account => account.BackupEnabled, (account, value) => account.BackupEnabled = value, enabled);
        }

        private static void Change(string accountGuid, string action, Func<BackupAccount, bool> get, Action<BackupAccount, bool> set, bool value)
        {
            var account = new BackupAccount(accountGuid);
            // An account that IsNew counts as missing and is rejected rather than created.
            if (account.IsNew)
            {
                throw new ArgumentException("There is no account " + accountGuid);
            }

            var old = get(account);
            // Setting the value already held writes nothing and adds no audit entry.
            if (old == value)
            {
                return;
            }

            set(account, value);
            account.ModifiedOn = DateTime.UtcNow;
            account.Save();
            var callContext = Globals.ExistingCallContext;
            BackupAccount.Audit(account.Id, old, value, callContext?.RemoteAddress, callContext?.UserName, action);
        }
    }
}
