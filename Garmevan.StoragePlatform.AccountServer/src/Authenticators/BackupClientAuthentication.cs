/*
 * Authenticates backup agents by account key. The account is named by GUID or as "group\account",
 * which ILegacyMapper turns into a GUID. The password, taken as UTF-8 bytes, is the account key,
 * and it is accepted only if IASDataKeyManager.TryGetDataKey can unlock the account's data key
 * with it. On success the session is marked authenticated, and the context is flagged as an agent
 * and filled with the account GUID, "group" + separator + "account", and the storage server's
 * "ip:port".
 */
using System;
using System.Globalization;

using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.Common;

using NLog;

using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.AccountServer.Authenticators
{
    /// <summary>
    /// Authenticates backup clients (agents): the account, by GUID or as "group\account", with the account key that
    /// unlocks its data key (IASDataKeyManager). The call context then names the account (UserName: its GUID) and the
    /// storage server that keeps it (Context: "ip:port").
    /// </summary>
    public class BackupClientAuthentication : SPUserAuthentication
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly ILegacyMapper legacyMapper;
        private readonly IASDataKeyManager dataKeyManager;

        /// <summary>Creates the authenticator.</summary>
        public BackupClientAuthentication(ILegacyMapper legacyMapper, IASDataKeyManager dataKeyManager)
        {
            this.legacyMapper = legacyMapper;
            this.dataKeyManager = dataKeyManager;
        }

        /// <inheritdoc />
        protected override bool TryAuthentication(CallContext callContext, string userName, string password, ref string errorMsg)
        {
            // Credentials over a plain connection are logged and then thrown as an exception, not
            // answered with false.
            if (!callContext.SecureConnection && callContext.Request.RequestHeaders.ContainsKey("Authorization"))
            {
                logger.Warn("HTTP Request contained Authorization credentials over a non secure connection");
                throw new ArgumentException("Authorization credentials should not be passed over a non secure connection");
            }

            if (!userName.IsGuid())
            {
                // The last backslash separates group from account; a name without a non-empty
                // group part fails with "User name is not a Guid".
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
            // The data key itself is discarded here; only whether the key unlocks it decides the
            // result.
            if (account == null || !dataKeyManager.TryGetDataKey(null, userName, password.ToUtf8(), out _))
            {
                return false;
            }

            // A call without a session still authenticates; only the session flag is skipped.
            if (callContext.Session != null)
            {
                callContext.Session.Authenticated = true;
            }

            callContext.Agent = true;
            callContext.UserName = account.Guid;
            callContext.AccountName = legacyMapper.GetGroupName(account.GroupId) + Globals.GroupAccountSeparator + account.AccountName;
            // Context stays null for an account with no storage server IP, so callers cannot reach
            // a server through it.
            callContext.Context = account.ServerIp == null ? null : account.ServerIp + ":" + account.ServerPort.ToString(CultureInfo.InvariantCulture);
            return true;
        }
    }
}
