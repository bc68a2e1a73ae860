/*
 * Authenticates a backup account by password. The check throws on credentials sent over a plain
 * connection. A "group\account" name is turned into the account GUID through ILegacyMapper, then
 * the password is checked with IAccountManager.VerifyPassword. On success UserName, AccountName
 * and Context are filled in the same way BackupClientAuthentication fills them, without its Agent
 * and session flags.
 */
using System;
using System.Globalization;

using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.Common;

using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.AccountServer.Authenticators
{
    /// <summary>
    /// Authenticates a backup account by its password (the account API): the account, by GUID or as
    /// "group\account", with the password that <see cref="IAccountManager.VerifyPassword"/> checks. The call context
    /// then names the account as <see cref="BackupClientAuthentication"/> does.
    /// </summary>
    public class AccountAuthentication : SPUserAuthentication
    {
        private readonly ILegacyMapper legacyMapper;
        private readonly IAccountManager accountManager;

        /// <summary>Creates the authenticator.</summary>
        public AccountAuthentication(ILegacyMapper legacyMapper, IAccountManager accountManager)
        {
            this.legacyMapper = legacyMapper;
            this.accountManager = accountManager;
        }

        /// <inheritdoc />
        protected override bool TryAuthentication(CallContext callContext, string userName, string password, ref string errorMsg)
        {
            // Throws instead of returning false, so the request fails outright rather than falling
            // through as unauthenticated.
            if (!callContext.SecureConnection && callContext.Request.RequestHeaders.ContainsKey("Authorization"))
            {
                throw new ArgumentException("Authorization credentials should not be passed over a non secure connection");
            }

            if (!userName.IsGuid())
            {
                // The last backslash splits the name, so the group part may itself hold
                // backslashes. separator > 0 needs a non-empty group: "Sales\laptop01" looks up
                // ("Sales", "laptop01"), while "laptop01" or "\laptop01" fails.
                var separator = userName.LastIndexOf('\\');
                var accountGuid = separator > 0 ? legacyMapper.GetAccountGuid(userName.Remove(separator), userName.Substring(separator + 1)) : null;
                if (accountGuid == null)
                {
                    errorMsg = "User name is not a Guid";
                    return false;
                }

                userName = accountGuid;
            }

            var account = legacyMapper.GetAccountParams(userName);
            if (account == null || !accountManager.VerifyPassword(userName, password))
            {
                return false;
            }

            callContext.UserName = account.Guid;
            // The account name is rebuilt from the stored group name and account name, not taken
            // from what the caller typed.
            callContext.AccountName = legacyMapper.GetGroupName(account.GroupId) + Globals.GroupAccountSeparator + account.AccountName;
            // "ip:port" is formatted with the invariant culture; it is null when the account has
            // no storage server IP.
            callContext.Context = account.ServerIp == null ? null : account.ServerIp + ":" + account.ServerPort.ToString(CultureInfo.InvariantCulture);
            return true;
        }
    }
}
