using System;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Events;
using Garmevan.StoragePlatform.StorageServer.Interface;

namespace Garmevan.StoragePlatform.StorageServer
{
    /// <summary>Saves the storage server's settings and tells the account server that they changed.</summary>
    public class SSSettingsHelper : SPSettingsHelper
    {
        private readonly Lazy<ISSEventManager> eventManager;

        public SSSettingsHelper(Lazy<ISSEventManager> eventManager)
        {
            this.eventManager = eventManager;
        }

        /// <summary>Writes SSGlobals.Settings to the settings file.</summary>
        public override void SaveSettings() => SSGlobals.CreateSettings();

        /// <summary>Queues a server-settings event; the account server reads the settings when it takes the event.</summary>
        public override void SendSettingsToAS() => eventManager.Value.QueueEvent(new ServerSettingsEventArgs());
    }
}
