/*
 * Changes the admin password in two steps when this server mirrors as admin: first on the mirror
 * server, through a proxy that signs in with the current SSGlobals.Settings.AdminPass, and then
 * locally through the base helper. The remote change has to come first so that the proxy still
 * signs in with the password the mirror already holds.
 */
using System;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Sys.Server;
using Garmevan.StoragePlatform.StorageServer.Properties;
using NLog;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.StorageServer
{
    /// <summary>
    /// Changes the admin password; where this server mirrors as admin, the mirror server's admin
    /// password is changed too, since the mirror signs in with this server's admin password.
    /// </summary>
    public class SSPasswordHelper : SPPasswordHelper
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public SSPasswordHelper(ISPSettingsHelper settingsHelper) : base(settingsHelper)
        {
        }

        protected override Logger Logger => logger;

        public override bool ChangeAdminPassword(string newPassword)
        {
            // The mirror step runs only when a mirror address is set and the mirror user is admin,
            // compared in any case.
            if (!SSGlobals.Settings.MirrorIPAndPort.IsNullOrEmpty() && SSGlobals.Settings.MirrorUser.SameText("admin"))
            {
                Logger.Warn(Resources.The_admin_password_for_MirrorServer_at_x_will_also_be_changed, SSGlobals.Settings.MirrorIPAndPort);
                try
                {
                    // The using block disposes the proxy when the remote call finishes or throws.
                    using (var mirror = SPProxyFactory.Instance.GetProxy<ICommonServerService>(SSGlobals.Settings.MirrorIP, SSGlobals.Settings.MirrorPort,
                               "admin", SSGlobals.Settings.AdminPass, SSGlobals.Settings.IntraPlatformSslOnly))
                    {
                        mirror.ChangeAdminPassword(newPassword);
                    }
                }
                catch (Exception e)
                {
                    Logger.Error(e, Resources.Exception_while_synchronising_admin_passwords);
                    // Returning false skips the base call, so the local admin password is left
                    // unchanged whenever the mirror's password change fails.
                    return false;
                }
            }

            return base.ChangeAdminPassword(newPassword);
        }
    }
}
