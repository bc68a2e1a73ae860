/*
 * Keeps the account server's licence in the shared ASGlobals. CheckIn sends the activation key,
 * server GUID, version and the usage that GetASConfig counts to the licence server over XML-RPC,
 * then copies the answer's fields into ASGlobals, which GetLicenceInfo reads back together with a
 * live account count. GetASConfig and GetLicenceInfo query through the context handed to the
 * constructor, while CreateClient builds a fresh client per call from the current settings and the
 * proxy they name. GenerateCertRequest makes a new key pair for manual activation and leaves its
 * private key in the settings folder.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

using CookComputing.XmlRpc;

using Garmevan.StoragePlatform.AccountServer.DataContract;
using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Structs;

using NLog;

using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.AccountServer
{
    /// <summary>
    /// The account server's licence. A check-in reports the configuration and usage to the licence server
    /// (<see cref="ASSettings.LicenceServerUrl"/>) and takes over the licence it answers into <see cref="ASGlobals"/>;
    /// when the licence server cannot be reached or refuses, the licence stays as it was (after a start: none).
    /// </summary>
    public class LicenceManager : ILicenceManager
    {
        /// <summary>File of the private key of the last certificate request, in the settings folder.</summary>
        public const string CertRequestKeyFile = "ActivationRequest.key";

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Context handed in by the caller; the manager neither creates nor disposes it.
        /// </summary>
        private readonly StoragePlatformEntities db;

        /// <summary>Creates the manager over the database.</summary>
        public LicenceManager(StoragePlatformEntities db)
        {
            this.db = db;
        }

        /// <summary>Kind of the activation, as the licence server gave it (for example "Full").</summary>
        public static string ActivationType => ASGlobals.ActivationType;

        /// <inheritdoc />
        public void CheckIn()
        {
            var settings = ASGlobals.Settings;
            // Without a GUID activation key no request is sent and the licence globals keep
            // whatever they held.
            if (!settings.ActivationKey.IsGuid())
            {
                logger.Warn("No licence check-in: the activation key is not set");
                return;
            }

            try
            {
                XmlRpcStruct licence;
                using (var client = CreateClient())
                {
                    // GetASConfig runs before the call is made, so its queries hit the database
                    // even when the licence server then can't be reached.
                    licence = client.CheckIn(settings.ActivationKey, settings.ServerGuid, Globals.Version.ToString(), GetASConfig());
                }

                // Fields are copied one by one, so a value that won't convert throws part way and
                // leaves the fields before it already changed.
                ASGlobals.CustomerName = (string)licence["CustomerName"];
                ASGlobals.MaxAccounts = Convert.ToInt32(licence["MaxAccounts"], CultureInfo.InvariantCulture);
                ASGlobals.MaxAllocationGB = Convert.ToInt32(licence["MaxAllocationGB"], CultureInfo.InvariantCulture);
                ASGlobals.ExpiryDate = Convert.ToDateTime(licence["ExpiryDate"], CultureInfo.InvariantCulture);
                ASGlobals.RSExpiryDate = Convert.ToDateTime(licence["RSExpiryDate"], CultureInfo.InvariantCulture);
                ASGlobals.WebAccessUrl = (string)licence["WebAccessUrl"];
                ASGlobals.ActivationType = (string)licence["ActivationType"];
                logger.Info("Licence check-in done: {0} accounts for {1} until {2:d}", ASGlobals.MaxAccounts, ASGlobals.CustomerName, ASGlobals.ExpiryDate);
            }
            catch (Exception e)
            {
                // Any exception from the call or the conversions is logged and not rethrown.
                logger.Error(e, "Error retrieving licence information from the LicenceServer: " + e.Message);
            }
        }

        /// <inheritdoc />
        public LicenceInfo GetLicenceInfo()
        {
            // The licence fields are those the last check-in left in ASGlobals; only Accounts is
            // counted now, over undeleted accounts.
            return new LicenceInfo
            {
                CustomerName = ASGlobals.CustomerName,
                MaxAccounts = ASGlobals.MaxAccounts,
                MaxAllocationGB = ASGlobals.MaxAllocationGB,
                ExpiryDate = ASGlobals.ExpiryDate,
                RSExpiryDate = ASGlobals.RSExpiryDate,
                WebAccessUrl = ASGlobals.WebAccessUrl,
                ActivationType = ASGlobals.ActivationType,
                Accounts = db.BackupAccount.Count(a => !a.Deleted),
            };
        }

        /// <inheritdoc />
        public ASConfig GetASConfig()
        {
            // Per licence (plugin): the units allocated to the root groups and the accounts that use it.
            var allocated = (from gp in db.BackupGroupPlugin
                             join g in db.BackupGroup on gp.BackupGroupId equals g.Id
                             where g.ParentId == null && !g.Deleted
                             group gp by gp.PluginId into p
                             select new { PluginId = p.Key, Allocated = p.Sum(x => x.Allocated) }).ToList();
            // Each plugin row of an undeleted account counts once, so an account counts once for
            // every plugin it has.
            var used = (from ap in db.BackupAccountPlugin
                        join a in db.BackupAccount on ap.BackupAccountId equals a.Id
                        where !a.Deleted
                        group ap by ap.PluginId into p
                        select new { PluginId = p.Key, Used = p.Count() }).ToList();
            // Only rows with IsPlugin are listed, matched in memory to the two sums; a plugin with
            // no allocation or no use gets 0 from FirstOrDefault.
            var licences = db.Plugin.Where(p => p.IsPlugin).OrderBy(p => p.LicenceNr).ToList()
                .Select(p => new LicenceAllocation
                {
                    LicenceNr = p.LicenceNr,
                    LicenceName = p.ShortName,
                    AllocatedToGroups = allocated.Where(a => a.PluginId == p.Id).Select(a => a.Allocated).FirstOrDefault(),
                    UsedByAccounts = used.Where(u => u.PluginId == p.Id).Select(u => u.Used).FirstOrDefault(),
                })
                .ToArray();

            // The client, platform, VM, activity and feature lists go out empty; only the server
            // type, licences and release type carry data.
            return new ASConfig
            {
                ServerType = (int)(ASGlobals.Settings.IsSlave ? PresetServerType.SlaveAccountServer : PresetServerType.MasterAccountServer),
                LicenceAllocation = licences,
                ClientVersion = new ClientVersion[0],
                ClientPlatform = new ClientPlatform[0],
                ClientVM = new ClientVM[0],
                AccountActivity = new AccountActivity[0],
                FeatureUsage = new FeatureUsage[0],
                SPReleaseType = ASGlobals.Settings.PlatformUpdateReleaseType.ToString(),
            };
        }

        /// <inheritdoc />
        public Uri[] GetBackupLocation()
        {
            using (var client = CreateClient())
            {
                return client.GetBackupLocation(ASGlobals.Settings.ActivationKey)
                    .Select(l => l.Contains("://") ? new Uri(l) : new Uri("https://" + l))
                    .ToArray();
            }
        }

        /// <summary>
        /// A certificate request (PEM) of a new key pair for the activation key, for a manual activation: the licence
        /// server signs it. The private key is kept in the settings folder (<see cref="CertRequestKeyFile"/>).
        /// </summary>
        public static byte[] GenerateCertRequest()
        {
            var settings = ASGlobals.Settings;
            // A 2048-bit RSA key pair, new for each request.
            using (var rsa = RSA.Create(2048))
            {
                // The subject carries the server GUID as CN and the activation key as OU.
                var subject = new X500DistinguishedName("CN=" + settings.ServerGuid + ", OU=" + settings.ActivationKey);
                var request = new CertificateRequest(subject, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                // The private key is written before the request is returned, replacing the key
                // file of any earlier request.
                File.WriteAllText(Path.Combine(Globals.SettingsFolder, CertRequestKeyFile), rsa.ExportRSAPrivateKeyPem());
                // PEM is ASCII text, so the returned bytes are the PEM text itself.
                return Encoding.ASCII.GetBytes(request.CreateSigningRequestPem());
            }
        }

        /// <summary>The client of the licence server, through the proxy that the settings name.</summary>
        internal static ASXmlRpcClient CreateClient()
        {
            var settings = ASGlobals.Settings;
            // A new client on each call; callers dispose it with using.
            var client = new ASXmlRpcClient(settings.LicenceServerUrl, settings.ServerGuid, settings.ActivationKey);
            // The system proxy wins over a set address; a manual proxy needs both an address and a
            // positive port, otherwise no proxy is set.
            if (settings.LicenceProxyAuto)
            {
                client.Proxy = WebRequest.GetSystemWebProxy();
            }
            else if (!string.IsNullOrEmpty(settings.LicenceProxyIP) && settings.LicenceProxyPort > 0)
            {
                client.Proxy = new WebProxy(settings.LicenceProxyIP, settings.LicenceProxyPort);
            }

            // Credentials go only on a proxy that was set, and only when a user name is given.
            if (client.Proxy != null && !string.IsNullOrEmpty(settings.LicenceProxyUserName))
            {
                client.Proxy.Credentials = new NetworkCredential(settings.LicenceProxyUserName, settings.LicenceProxyPassword);
            }

            return client;
        }
    }
}
