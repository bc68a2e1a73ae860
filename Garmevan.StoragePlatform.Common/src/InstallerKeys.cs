/*
 * Names installer properties as string constants. Most values are upper case without underscores,
 * but a few keep them (CUSTOM_DB, SS_SERVICE_NAME, LINK_SS_IP), so each key must be used exactly
 * as written here. Being const, the values are compiled into calling assemblies, so changing one
 * needs those assemblies rebuilt.
 */
namespace Garmevan.StoragePlatform.Common
{
    public static class InstallerKeys
    {
        public const string ADMIN_PASSWORD = "ADMINPASSWORD";
        public const string ADVANCED_SCENARIOS = "ADVANCEDSCENARIOS";
        public const string ALLOW_STATS = "ALLOWSTATS";
        public const string CONNECTION_STRING = "CONNECTIONSTRING";
        public const string CONNECTION_STRING_REPORTS = "CONNECTIONSTRINGREPORTS";
        public const string CUSTOM_DB = "CUSTOM_DB";
        public const string DATA_FOLDER = "DATAFOLDER";
        public const string SS_PUBLIC_IP = "SSPUBLICIP";
        public const string SS_PUBLIC_PORT = "SSPUBLICPORT";
        public const string SS_SERVICE_NAME = "SS_SERVICE_NAME";
        public const string INSTALL_CONSOLE = "INSTALLCONSOLE";
        public const string INSTALL_STORAGE_SERVER = "INSTALLSTORAGESERVER";
        public const string INSTALL_FOLDER = "INSTALLFOLDER";
        public const string INSTALL_ACCOUNT_SERVER = "INSTALLACCOUNTSERVER";
        public const string INSTALL_SLAVE_ACCOUNT_SERVER = "INSTALLSLAVEACCOUNTSERVER";
        public const string LS_USE_PROXY = "LSUSEPROXY";
        /// <summary>
        /// The value is "LSAUTOPROXY", with its words in a different order from the constant's
        /// name.
        /// </summary>
        public const string LS_PROXY_AUTO = "LSAUTOPROXY";
        public const string LS_PROXY = "LSPROXY";
        public const string LS_PROXY_PORT = "LSPROXYPORT";
        public const string AS_PUBLIC_IP = "ASPUBLICIP";
        public const string AS_PUBLIC_PORT = "ASPUBLICPORT";
        public const string AS_SERVICE_NAME = "AS_SERVICE_NAME";
        /// <summary>
        /// The constant's name and its value differ here: the property itself is just "KEY".
        /// </summary>
        public const string ACTIVATION_KEY = "KEY";
        public const string SFX_LOCATION = "SFXLOCATION";
        public const string LINK_SS_IP = "LINK_SS_IP";
        public const string LINK_SS_PORT = "LINK_SS_PORT";
        public const string PUBLIC_BIND_LOCAL = "PUBLIC_BIND_LOCAL";
        public const string PRIVATE_BIND_LOCAL = "PRIVATE_BIND_LOCAL";
        /// <summary>
        /// FALSE and TRUE are the strings "0" and "1", not booleans, so they are compared as
        /// strings.
        /// </summary>
        public const string FALSE = "0";
        public const string TRUE = "1";
    }
}
