using System.Collections.Generic;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Sys.Server;
using Newtonsoft.Json.Linq;

namespace Garmevan.StoragePlatform.Common
{
    /// <summary>
    /// The telemetry keys of the platform (from the settings), as handed to backup clients and to
    /// the other servers.
    /// </summary>
    public class InstrumentationHelper : IInstrumentationHelper
    {
        public static readonly InstrumentationHelper Instance = new InstrumentationHelper();

        /// <summary>The key that telemetry is sent with: the custom key when one is set.</summary>
        public string GetInstrumentationKey()
        {
            CommonSettings settings = Globals.BaseSettings;
            return string.IsNullOrEmpty(settings.CustomInstrumentationKey) ? settings.InstrumentationKey : settings.CustomInstrumentationKey;
        }

        public string GetAuthenticationApiKey()
        {
            return Globals.BaseSettings.InstrumentationAuthApiKey;
        }

        /// <summary>
        /// The telemetry configuration of a backup client: the account's own configuration (JSON)
        /// when it has one, with the platform key and the account's group and name.
        /// </summary>
        public JObject GetClientInstrumenation(string instrumentation, string groupName, string accountName)
        {
            JObject config = string.IsNullOrWhiteSpace(instrumentation) ? new JObject() : JObject.Parse(instrumentation);
            if (config["InstrumentationKey"] == null)
            {
                config["InstrumentationKey"] = GetInstrumentationKey();
            }

            config["PlatformID"] = Globals.BaseSettings.PlatformID;
            config["GroupName"] = groupName;
            config["AccountName"] = accountName;
            return config;
        }

        /// <summary>Sends this platform's telemetry settings to another server.</summary>
        public void SendInstrumentationConfig(ICommonServerService remoteServer, string address)
        {
            CommonSettings settings = Globals.BaseSettings;
            remoteServer.SetInstrumentationConfig(new Dictionary<string, string>
            {
                { "PlatformID", settings.PlatformID },
                { "CustomInstrumentationKey", settings.CustomInstrumentationKey },
                { "InstrumentationKey", settings.InstrumentationKey },
                { "InstrumentationAuthApiKey", settings.InstrumentationAuthApiKey },
                { "InstrumentationEnabled", settings.InstrumentationEnabled.ToString() },
                { "ClientInstrumentationEnabled", settings.ClientInstrumentationEnabled.ToString() }
            });
        }
    }
}
