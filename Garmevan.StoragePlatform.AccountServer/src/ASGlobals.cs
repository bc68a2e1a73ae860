using System;
using System.Collections.Generic;
using System.Linq;

using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.Common;

using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.Settings;

namespace Garmevan.StoragePlatform.AccountServer
{
    /// <summary>
    /// Global state of the account server; the settings are loaded once by the static constructor on first use of
    /// the class. The licence values are those of the last licence check-in (LicenceManager); until one succeeds
    /// they grant nothing.
    /// </summary>
    public abstract class ASGlobals : Globals
    {
        /// <summary>Name of the root group (collection) of the group tree.</summary>
        public const string ROOT_GROUP_NAME = "Root";

        /// <summary>Account server settings.</summary>
        public static readonly ASSettings Settings;

        static ASGlobals()
        {
            Settings = SettingsManager.Load<ASSettings>();

            // The stored version is kept as the previous version before being overwritten with the running one, so
            // upgrade logic can compare the two.
            PreviousVersion = Settings.Version;
            Settings.Version = Version;

            BaseSettings = Settings;
            Settings.AllowProtectedSet = false;
        }

        /// <summary>Several account servers share the database: sessions are kept in it (app setting ScaleOutAS).</summary>
        public static bool ScaleOutAS => AppDotConfig.GetAppSetting("ScaleOutAS", false);

        /// <summary>Role of the server in telemetry.</summary>
        public static string ServerRole => Settings.IsSlave ? "SlaveAccountServer" : "AccountServer";

        /// <summary>Consoles older than this server's version do not handle tenants.</summary>
        public static Version MinimumConsoleVersionForTenantSupport => Version;

        /// <summary>Legacy consoles may read the master password.</summary>
        public static bool AllowRequestForMasterPassword { get; set; }

        #region Licence

        /// <summary>Accounts the licence allows.</summary>
        public static int MaxAccounts { get; set; }

        /// <summary>Customer the licence is registered to.</summary>
        public static string CustomerName { get; set; }

        /// <summary>Expiry of the licence.</summary>
        public static DateTime ExpiryDate { get; set; }

        /// <summary>Storage in GB the licence allows (-1: no limit).</summary>
        public static int MaxAllocationGB { get; set; }

        /// <summary>Expiry of the report server licence.</summary>
        public static DateTime RSExpiryDate { get; set; }

        /// <summary>URL of the activation web site.</summary>
        public static string WebAccessUrl { get; set; }

        /// <summary>Public URL of the account server.</summary>
        public static string PublicAccessURL { get; set; }

        /// <summary>Default source of agent artifacts.</summary>
        public static string ArtifactSourceUrl { get; set; }

        /// <summary>Kind of the activation, as the licence server gave it (for example "Full").</summary>
        public static string ActivationType { get; set; }

        /// <summary>The licence server signs a new certificate request of this activation.</summary>
        public static bool LsWillAcceptNewCsr { get; set; }

        /// <summary>The brands of the licence, by id.</summary>
        public static Dictionary<string, string> Brands { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        #endregion

        /// <summary>
        /// The admin password of the storage server at the address: the password of its storage pool (stored
        /// encrypted with the activation key), or the account server's own admin password when the pool has none.
        /// </summary>
        public static string GetAdminPassword(string host, int port)
        {
            using (var db = new StoragePlatformEntities())
            {
                var password = (from s in db.BackupServer
                                join p in db.StoragePool on s.StoragePoolId equals p.Id
                                where s.IP == host && s.Port == port && !s.Deleted
                                select p.Password).FirstOrDefault();
                return password == null ? Settings.AdminPass : password.DecryptWithAesCBC(Settings.ActivationKey);
            }
        }

        /// <summary>The admin password of the storage server at host:port (see <see cref="GetAdminPassword(string, int)"/>).</summary>
        public static string GetAdminPassword(string ipPort)
        {
            var separator = ipPort.LastIndexOf(':');
            return separator < 0
                ? GetAdminPassword(ipPort, Settings.PublicPort)
                : GetAdminPassword(ipPort.Substring(0, separator), int.Parse(ipPort.Substring(separator + 1)));
        }
    }
}
