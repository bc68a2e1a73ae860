using Garmevan.StoragePlatform.Common;

using Renvinex.Utilities.Settings;

namespace Garmevan.StoragePlatform.AccountServer
{
    /// <summary>Saves the account server's settings (ASGlobals.Settings) to the Settings.xml of its settings folder.</summary>
    public class ASSettingsHelper : SPSettingsHelper
    {
        /// <summary>Writes ASGlobals.Settings to the settings file.</summary>
        public override void SaveSettings() => SettingsManager.Save(ASGlobals.Settings);

        /// <summary>The account server is where servers send their settings: its own need no sending.</summary>
        public override void SendSettingsToAS()
        {
        }
    }
}
