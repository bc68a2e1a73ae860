/*
 * Authenticates callers of a mirror server in one of two ways: as the admin account with the
 * configured admin password, or as one of the mirror accounts listed in settings. Each kind must
 * be enabled by its own setting. On success the call context's rights are set so that exactly one
 * of Admin and MirrorUser is true.
 */
using System;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.StorageServer.Properties;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.StorageServer.Authenticators
{
    public class MirrorUserAuthentication : SPUserAuthentication
    {
        protected override Boolean TryAuthentication(CallContext callContext, String userName, String password, ref String errorMsg)
        {
            Boolean isAdmin = userName.SameText("admin");
            if (isAdmin && !SSGlobals.Settings.MirrorAllowAdminAccount)
            {
                errorMsg = Resources.The_MirrorAllowAdminAccount_setting_has_not_been_enabled_on_the_mirror_server;
                return false;
            }

            // An admin with the right password skips this block, and an admin with a wrong
            // password fails without a message.
            if (!(isAdmin && password == SSGlobals.Settings.AdminPass))
            {
                if (isAdmin)
                    return false;

                if (!SSGlobals.Settings.MirrorAllowMirrorAccounts)
                {
                    errorMsg = Resources.The_MirrorAllowMirrorAccounts_setting_has_not_been_enabled_on_the_mirror_server;
                    return false;
                }
                
                if (SSGlobals.Settings.MirrorAccounts.IsNullOrEmpty())
                {
                    errorMsg = Resources.No_mirror_accounts_have_been_created_on_the_mirror_server;
                    return false;
                }
                
                // MirrorAccounts is parsed from CSV into name/value pairs that are looked up
                // case-insensitively by user name. The value must equal the Base64 of the SHA-1
                // hash of the given password, and an empty value never matches.
                var accountList = SSGlobals.Settings.MirrorAccounts.CSVtoList<String>().ToNameValueList(StringComparer.OrdinalIgnoreCase);
                if (!accountList.TryGetValue(userName, out String expectedPasswordHash) ||
                    expectedPasswordHash.IsNullOrEmpty() ||
                    password.ToSHA1Hash().ToBase64() != expectedPasswordHash)
                {
                    return false;
                }
            }

            // Group admin and storage admin rights are cleared on both paths, while the admin flag
            // and the mirror-user flag are set as opposites.
            callContext.Admin = isAdmin;
            callContext.GroupAdmin = false;
            callContext.StorageAdmin = false;
            callContext.MirrorUser = !isAdmin;

            return true;
        }
    }
}
