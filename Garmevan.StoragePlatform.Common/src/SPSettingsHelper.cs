using System.Timers;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Exceptions;
using Garmevan.StoragePlatform.Common.Interface;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using NLog;
using Renvinex.Utilities;
using Renvinex.Utilities.Exceptions;

namespace Garmevan.StoragePlatform.Common
{
    /// <inheritdoc />
    /// <summary>
    /// Helper for saving settings
    /// </summary>
    public abstract class SPSettingsHelper : ISPSettingsHelper
    {
        /// <summary>
        /// Save local settings to the storage drive.
        /// </summary>
        public abstract void SaveSettings();

        /// <summary>
        /// Send local settings to the update service.
        /// </summary>
        public abstract void SendSettingsToAS();

        /// <summary>
        /// Save Settings.
        /// </summary>
        /// <param name="sendToAS">Send settings to the update service</param>
        public void SaveSettings(bool sendToAS)
        {
            // Local settings are always saved first, so a failed send still leaves them on the
            // storage drive.
            SaveSettings();
            if (sendToAS)
            {
                SendSettingsToAS();
            }
        }
    }
}
