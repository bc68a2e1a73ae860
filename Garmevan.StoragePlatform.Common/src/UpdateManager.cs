using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Garmevan.StoragePlatform.Common.BackupClient;
using Garmevan.StoragePlatform.Common.BackupClient.Update;
using Garmevan.StoragePlatform.Common.Web;

namespace Garmevan.StoragePlatform.Common
{
    /// <summary>
    /// Chooses the backup-client updates (client, updater, brand and Java runtime) from the update
    /// folder (<see cref="CommonSettings.UpdateSearchPath"/>).
    /// </summary>
    public static class UpdateManager
    {
        /// <summary>
        /// The updates for a client's request: the newest valid client update with the updater,
        /// brand and Java runtime it needs, or else the brand and Java runtime updates for the
        /// client's own version. InfoMessage tells why an update was held back.
        /// </summary>
        public static UpdateResult GetClientUpdates(IClientRequest clientRequest, int? maxProtocolVersion = null, Version maxVersion = null, bool allowOnlyJreBrandUpdates = true)
        {
            var messages = new UpdateInfoMessages();
            LatestUpdatesLoadResult latest = LatestUpdatesLoaderSupplier.Loader(clientRequest, maxProtocolVersion, maxVersion, allowOnlyJreBrandUpdates).Load(messages);

            var updates = new List<ClientUpdate>();
            if (latest.Client != null)
            {
                updates.Add(latest.Client.ToClientUpdate());
            }

            if (latest.Updater != null)
            {
                updates.Add(latest.Updater.ToClientUpdate());
            }

            if (latest.Brand != null)
            {
                updates.Add(latest.Brand.ToClientUpdate());
            }

            if (latest.Jre != null)
            {
                updates.Add(latest.Jre.ToClientUpdate());
            }

            return new UpdateResult
            {
                Updates = updates,
                InfoMessage = messages.ToString()
            };
        }

        /// <summary>
        /// Sets the download paths of a tunnel session (client, Java runtime and brand, relative to
        /// this server) from the newest restore client for the session's brand; left empty when
        /// there is none.
        /// </summary>
        public static void GetClientUpdates(SPHttpTunnelSession tunnelSession)
        {
            const string platform = "windows";
            string brand = string.IsNullOrEmpty(tunnelSession.Brand) ? "a5bp" : tunnelSession.Brand.ToLowerInvariant();

            IAllUpdates allUpdates = AllUpdates.Get(new UpdateRootDirectorySupplier());
            ClientUpdates.Item client = LatestClient(allUpdates, brand, platform, ClientType.RESTORE_DESKTOP, new Version(0, 0), null);
            if (client == null)
            {
                return;
            }

            tunnelSession.ClientVersion = client.Version.ToString();
            tunnelSession.ClientUri = $"/clientupdates/{brand}/{platform}/ESE";
            tunnelSession.BrandUri = $"/brandupdates/{brand}/{client.BrandCompatibility}/{ClientType.RESTORE_DESKTOP}";
            tunnelSession.JreUri = $"/jreupdates/{platform}/64/{client.JreCompatibility}";
        }

        /// <summary>
        /// The newest client update for the platform and edition, above minVersion and up to
        /// maxVersion (when given), for which the brand has an update; null when there is none.
        /// </summary>
        public static ClientUpdate GetLatestClientUpdate(string brand, string platform, ClientType clientType, Version minVersion, Version maxVersion)
        {
            IAllUpdates allUpdates = AllUpdates.Get(new UpdateRootDirectorySupplier());
            return LatestClient(allUpdates, brand, platform, clientType, minVersion, maxVersion)?.ToClientUpdate();
        }

        /// <summary>The newest brand update for the brand, brand compatibility and edition.</summary>
        public static ClientUpdate GetLatestBrandUpdate(string brandId, int brandCompatibility, ClientType clientType)
        {
            return BrandUpdates.Load(new UpdateRootDirectorySupplier()).Items.LatestAsClientUpdate(brandId, brandCompatibility, clientType);
        }

        /// <summary>The newest Java runtime for the platform, bitness and Java compatibility.</summary>
        public static ClientUpdate GetLatestJavaJre(string platform, int bitness, string javaCompatibility)
        {
            return JreUpdates.Load(new UpdateRootDirectorySupplier()).Items.LatestAsClientUpdate(platform, bitness, javaCompatibility);
        }

        private static ClientUpdates.Item LatestClient(IAllUpdates allUpdates, string brand, string platform, ClientType clientType, Version minVersion, Version maxVersion)
        {
            return allUpdates.ClientUpdates
                .GetAllClientUpdates(platform, clientType, minVersion ?? new Version(0, 0), maxClientVersion: maxVersion)
                .FirstOrDefault(client => allUpdates.BrandUpdates.GetLatest(brand, client.BrandCompatibility, clientType) != null);
        }

        /// <summary>
        /// Collects the reasons that the update engine gives for holding an update back.
        /// </summary>
        private sealed class UpdateInfoMessages : IUpdateInfoConsumer
        {
            private readonly StringBuilder messages = new StringBuilder();

            public void AddMessage(ClientUpdates.Item clientUpdateItem, IClientRequest clientRequest, UpdateInfoConsumerMessage message)
            {
                Append($"{message} (client update v{clientUpdateItem?.Version})");
            }

            public void AddMessage(IClientRequest clientRequest, UpdateInfoConsumerMessage message)
            {
                Append(message.ToString());
            }

            private void Append(string message)
            {
                if (messages.Length > 0)
                {
                    messages.Append("; ");
                }

                messages.Append(message);
            }

            public override string ToString() => messages.ToString();
        }
    }
}
