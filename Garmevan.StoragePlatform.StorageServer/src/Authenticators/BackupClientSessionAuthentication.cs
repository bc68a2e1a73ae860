/*
 * Lets a backup client log in with a web portal session id as its password; it is accepted when
 * the session exists and belongs to the same account guid. The user name may be a guid or a
 * group\account name, which is resolved through the inherited AccountManager. If the session is
 * unknown or belongs to another account, the request falls through to the base class, which checks
 * the value as an ordinary password.
 */
using System;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Web;
using Garmevan.StoragePlatform.StorageServer.Interface;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.StorageServer.Authenticators
{
    /// <summary>
    /// Parameters.UserName is an account guid or group_account.
    /// Parameters.Password is a session id which was returned by using the desktop web portal.
    /// </summary>
    public class BackupClientSessionAuthentication : BackupClientAuthentication
    {
        /// <summary>
        /// Created once from the factory in the constructor and used to look up sessions by id.
        /// </summary>
        private readonly ISPSessionManager      sessionManager;

        public BackupClientSessionAuthentication(ISSFactory ssFactory)
            : base(ssFactory)
        {
            this.sessionManager = ssFactory.CreateSessionManager();
        }

        protected override Boolean TryAuthentication(CallContext callContext, String userName, String password, ref String errorMsg)
        {
            if (this.sessionManager.TryGetSession(password, out SPHttpSession session))
            {
                // A name that is neither a guid nor holds a backslash past index 0 leaves
                // accountGuid at its default value, and that value still has to match the
                // session's user name.
                if (!Guid.TryParse(userName, out Guid accountGuid))
                {
                    Int32 lastBackslash = userName.LastIndexOf('\\');
                    if (lastBackslash > 0)
                    {
                        String accountGroup = userName.Remove(lastBackslash);
                        String accountName = userName.Substring(lastBackslash + 1);
                        accountGuid = Guid.Parse(this.AccountManager.GetAccountGuid(accountGroup, accountName));
                    }
                }

                // The guid's lowercase hyphenated string is compared with the session's user name,
                // so the session must have been created for exactly this account.
                userName = accountGuid.ToString();

                if (userName == session.UserName)
                {
                    // Settings are loaded here without the folder and file existence checks that
                    // the base class makes.
                    String accountDirectory = AccountManager.GetAccountDirectory(userName);
                    String settingsFile     = accountDirectory.CombinePath("Settings.txt");
                    var settings            = AccountSettings.GetOrCreate(settingsFile, userName);

                    callContext.Session     = session;
                    callContext.AccountName = settings.AccountGroup + Globals.GroupAccountSeparator + settings.AccountName;
                    callContext.UserName    = userName;
                    callContext.Context     = settings;

                    return true;
                }
            }

            // don't sessionManager.Logout(userName, password); because that session should still be fine for the other user.

            return base.TryAuthentication(callContext, userName, password, ref errorMsg);
        }
    }
}
