/*
 * Authenticates backup-client requests for an account given by guid or by a group\account name,
 * checking the password by deriving the account's data key. It works with the session-based
 * subclass: a request that already carries an authenticated session is accepted without a password
 * check. Otherwise the name is resolved to a guid, the account folder and its Settings.txt must
 * exist, and the password is checked against the fixed key from the settings. On success the
 * derived key is cached in SSGlobals.DataKeyCache, and the call context receives the account name,
 * guid and settings.
 */
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.StorageServer.Interface;
using Garmevan.StoragePlatform.StorageServer.Properties;
using NLog;
using Renvinex.StoragePlatform.Indexing;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.Strings;
using System;
using System.IO;

namespace Garmevan.StoragePlatform.StorageServer.Authenticators
{
    /// <summary>
    /// Parameters.UserName is expected to be an account guid. If you are using the account group name and account
    /// name, you must use AccountManager.GetAccountGuid to look up the guid.
    /// </summary>
    public class BackupClientAuthentication : SPUserAuthentication
    {
        private readonly ISSFactory                 ssFactory;
        private IAccountManager                     accountManager;

        private static readonly Logger logger                     = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Created from ssFactory on first access and reused afterwards, so constructing the
        /// authenticator does not create an account manager.
        /// </summary>
        protected IAccountManager AccountManager => this.accountManager ?? (this.accountManager = this.ssFactory.CreateAccountManager());

        public BackupClientAuthentication(ISSFactory ssFactory)
        {
            this.ssFactory = ssFactory;
        }

        protected override Boolean TryAuthentication(CallContext callContext, String userName, String password, ref String errorMsg)
        {
            // A plain connection that carries an Authorization header is rejected by throwing
            // rather than by returning false, so this case surfaces as an exception instead of as
            // a failed login.
            if (!callContext.SecureConnection && callContext.Request.RequestHeaders.ContainsKey("Authorization"))
            {
                logger.Warn(Resources.HTTP_Request_contained_Authorization_credentials_over_a_non_secure_connection_);
                throw new ArgumentException(Resources.Authorization_credentials_should_not_be_passed_over_a_non_secure_connection);
            }
            
            // i.e. this has been called from BackupClientSessionAuthentication.
            if (callContext.Session != null)
            {
                // An already authenticated session passes without any password check, and its
                // admin, group admin and storage admin rights are cleared.
                if (callContext.Session.Authenticated)
                {
                    if (callContext.Session.SessionType == HttpSessionType.AdminPortal ||
                        callContext.Session.SessionType == HttpSessionType.AccountPortal ||
                        callContext.Session.SessionType == HttpSessionType.BackupServerWebPortal)
                    {
                        // Sessions from the admin, account or backup server web portals are
                        // accepted only on paths under /api/client/, and any other path fails
                        // here.
                        if (!callContext.Request.PathLowerCase.StartsWith("/api/client/"))
                            return false;
                    }

                    callContext.Admin = false;
                    callContext.GroupAdmin = false;
                    callContext.StorageAdmin = false;

                    return true;
                }
            }

            if (userName.IsGuid() == false)
            {
                String accountGuid = null;
                try
                {
                    // A name such as Sales\alice splits at the last backslash into group Sales and
                    // account alice, and A\B\c gives group A\B. A backslash at index 0, or no
                    // backslash at all, skips the lookup.
                    Int32 lastBackslash = userName.LastIndexOf('\\');
                    if (lastBackslash > 0)
                    {
                        String accountGroup = userName.Remove(lastBackslash);
                        String accountName = userName.Substring(lastBackslash + 1);

                        accountGuid = AccountManager.GetAccountGuid(accountGroup, accountName);

                        // If a group\account name resolves to no guid, the call fails with a
                        // logged warning and leaves errorMsg unset.
                        if (accountGuid == null)
                        {
                            logger.Warn("Account folder for account {0} does not exist", userName);
                            return false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A lookup error is only logged at debug level; accountGuid stays null, so the
                    // name is handled below as unresolved.
                    logger.Debug(ex, ex.Message);
                }

                if (accountGuid == null)
                {
                    // An unresolved name that contains an underscore gets a message pointing to
                    // the guid form instead of the generic one.
                    if (userName.Contains("_"))
                    {
                        errorMsg = Resources.Please_use_account_Guid_to_authenticate_as_BackupClient_and_not_GroupName_AccountName;
                        return false;
                    }

                    errorMsg = Resources.User_name_is_not_a_Guid;
                    return false;
                }

                // From here on userName holds the account guid, which is the key for the directory
                // lookup and for the data key cache.
                userName = accountGuid;
            }

            // The account folder and its Settings.txt must both exist; if either is missing, the
            // call fails with a warning and leaves errorMsg unset.
            String accountDirectory = AccountManager.GetAccountDirectory(userName);
            if (!Directory.Exists(accountDirectory))
            {
                logger.Warn("Account folder {0} does not exist", accountDirectory);
                return false;
            }

            String settingsFile = accountDirectory.CombinePath("Settings.txt");
            if (!File.Exists(settingsFile))
            {
                logger.Warn("Account settings file {0} does not exist", settingsFile);
                return false;
            }

            AccountSettings settings = AccountSettings.GetOrCreate(settingsFile, userName);

            String fixedUserKey = settings.FixedKey;

            // The password is checked by deriving the data key from the account's fixed key, the
            // guid and the password's UTF-8 bytes. If that fails and TryGetDataKey reports
            // wasOldUserKey, the legacy byte encoding of the password is tried once more.
            if (!SPUtils.TryGetDataKey(fixedUserKey, userName, password.ToUtf8(), out byte[] dataKey, out Boolean wasOldUserKey))
            {
                if (wasOldUserKey)
                {
                    if (!SPUtils.TryGetDataKey(fixedUserKey, userName, password.ToLegacyBytes(), out dataKey, out wasOldUserKey))
                        return false;
                }
                else
                {
                    // check DataKeyCache
                    if (SSGlobals.DataKeyCache.TryGetValue(userName, out dataKey))
                    {
                        // Otherwise the password may be the hex SHA-256 of a data key cached for
                        // this guid by an earlier successful login. A missing entry, a null key or
                        // a mismatch fails.
                        if (dataKey == null || dataKey.ToSHA256Hash().ToHex() != password)
                            return false;

                        // Clearing both means nothing is written back to the cache for a login
                        // that used a key hash.
                        password = null;
                        dataKey = null;
                    }
                    else
                        return false;
                }
            }

            if (dataKey != null)
            {
                // A key derived from the password is cached under the account guid, so later
                // requests can authenticate with its hash through the cache path above.
                SSGlobals.DataKeyCache[userName] = dataKey;
            }

            if (password != null)
            {
                SSGlobals.DataKeyCache[Conversion.ToHex(Conversion.ToSHA1Hash(userName))] = password.ToUtf8();
            }

            // Only a request that came with a session marks that session authenticated, so later
            // calls on it take the early path above.
            if (callContext.Session != null)
                callContext.Session.Authenticated = true;

            // AccountName is built from the settings file, not from the name the client sent.
            callContext.AccountName = settings.AccountGroup + Globals.GroupAccountSeparator + settings.AccountName;
            callContext.UserName = userName;

            callContext.Context = settings;

            return true;
        }
    }
}
