/*
 * Keeps the mirror target in the shared SSGlobals.Settings object. Setting it fills in the
 * address, port and credentials and switches mirroring on. Overriding changes only the address and
 * port. Removing it clears the target and switches mirroring off. Each change is logged and then
 * saved through the settings helper, except a removal with persist false, which changes only the
 * settings in memory.
 */
using System;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.StorageServer.Interface;
using Garmevan.StoragePlatform.StorageServer.Properties;
using NLog;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.StorageServer
{
    /// <summary>Sets, moves and removes the mirror server that this storage server mirrors its accounts to.</summary>
    public class OnlineServerHelper : IOnlineServerHelper
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly ISPSettingsHelper settingsHelper;

        public OnlineServerHelper(ISPSettingsHelper settingsHelper)
        {
            this.settingsHelper = settingsHelper;
        }

        public void SetMirrorServer(string host, ushort port, string createKey, string user, string pass)
        {
            if (port == SSGlobals.Settings.PublicPort &&
                (host.SameText("localhost") || host == "127.0.0.1" || CommonSettings.IPList.Contains(host)))
            {
                throw new ArgumentException(Resources.You_cannot_add_yourself_as_a_MirrorServer);
            }

            SSSettings settings = SSGlobals.Settings;
            settings.MirrorIP = host;
            settings.MirrorPort = port;
            settings.MirrorUser = user;
            // The admin mirror user signs in with this server's own admin password.
            settings.MirrorPassword = user.SameText("admin") ? string.Empty : pass;
            // The mirror server's id is read again on the next mirror.
            settings.MirrorServerGuid = null;
            settings.MirroringEnabled = true;
            logger.Info("MirrorServer set to {0} as {1}", settings.MirrorIPAndPort, user);

            settingsHelper.SaveSettings(true);
        }

        /// <summary>
        /// The user, password, mirror GUID and MirroringEnabled are left as they are, so the same
        /// mirror account is reached at its new address.
        /// </summary>
        public void OverrideMirrorIp(string newIp, ushort newPort)
        {
            SSGlobals.Settings.MirrorIP = newIp;
            SSGlobals.Settings.MirrorPort = newPort;
            logger.Info("MirrorServer address changed to {0}", SSGlobals.Settings.MirrorIPAndPort);

            settingsHelper.SaveSettings(true);
        }

        public void RemoveMirrorServer(bool persist)
        {
            SSSettings settings = SSGlobals.Settings;
            settings.MirroringEnabled = false;
            // MirrorPort is not cleared here; it stays at its old value.
            settings.MirrorIP = null;
            settings.MirrorUser = null;
            settings.MirrorPassword = null;
            settings.MirrorServerGuid = null;
            logger.Info("MirrorServer removed");

            // When persist is false, only the settings in memory change.
            if (persist)
            {
                settingsHelper.SaveSettings(true);
            }
        }
    }
}
