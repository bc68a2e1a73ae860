/*
 * Decides which client, updater, brand and JRE updates a client request should receive. The
 * constructor normalizes the JVM's operating system name and picks a JRE verifier. Load then
 * filters client candidates, hands them to ValidClientUpdateFinder, and returns its client,
 * updater, brand and JRE if it found a client. Without a client, and only when brand or JRE
 * updates alone are allowed, it searches for newer brand and JRE items and pairs them with the
 * updater matching the installed client; the consumer gets a message when that path is disabled or
 * no updater matches.
 */
using Garmevan;
using Garmevan.StoragePlatform.Common.BackupClient.Update;
using NLog;
using Garmevan.StoragePlatform.Common.Properties;
using Renvinex.Utilities.Strings;
using System.Linq;
using Version = System.Version;

namespace Garmevan.StoragePlatform.Common.BackupClient.Update
{
    internal class LatestUpdatesLoader : ILatestUpdatesLoader
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly IUpdateVerificationPredicates verificationPredicates;
        private readonly IClientRequest clientRequest;
        private readonly IAllUpdates allUpdates;
        private readonly string requestedOperatingSystem;
        private readonly int? maxProtocolVersion;
        private readonly Version maxVersion;
        private readonly bool allowOnlyJreBrandUpdates;

        internal LatestUpdatesLoader(IClientRequest clientRequest, IAllUpdates allUpdates,
            int? maxProtocolVersion, Version maxVersion = null, bool allowOnlyJreBrandUpdates = true)
        {
            var requestedOperatingSystem = GetOsFromJvm(clientRequest.JVM);
            verificationPredicates = ExtractVerificationPredicate(clientRequest, requestedOperatingSystem);
            this.clientRequest = clientRequest;
            this.allUpdates = allUpdates;
            this.requestedOperatingSystem = requestedOperatingSystem;
            this.maxProtocolVersion = maxProtocolVersion;
            this.maxVersion = maxVersion;
            this.allowOnlyJreBrandUpdates = allowOnlyJreBrandUpdates;
        }

        private static IUpdateVerificationPredicates ExtractVerificationPredicate(IClientRequest clientRequest,
            string requestedOperatingSystem)
        {
            // A request without a JRE compatibility value is checked by JRE version; otherwise it
            // is checked by compatibility.
            IUpdateVerificationPredicates result =
                clientRequest.JreCompatibility == null
                    ? new ByJreVersionVerifier(requestedOperatingSystem, clientRequest)
                    : new ByJreCompatibilityVerifier(requestedOperatingSystem, clientRequest);

            return result;
        }

        private static string GetOsFromJvm(ClientJavaVM jvm)
        {
            // Matching by substring in this order maps, for example, "Windows 10" to "windows" and
            // "Mac OS X" to "mac"; an unknown name is logged and returned lower-cased as given.
            var os = jvm.OS.ToLowerInvariant();
            if (os.Contains("windows"))
            {
                os = "windows";
            }
            else if (os.Contains("linux"))
            {
                os = "linux";
            }
            else if (os.Contains("mac"))
            {
                os = "mac";
            }
            else if (os.Contains("solaris"))
            {
                os = "solaris";
            }
            else if (os.Contains("aix"))
            {
                os = "aix";
            }
            else
            {
                logger.Debug(Resources.Unknown_operating_system___0_, os);
            }

            return os;
        }

        public LatestUpdatesLoadResult Load(IUpdateInfoConsumer infoBridge)
        {
            var clientCandidates = allUpdates.FilterBy(item => ClientUpdateFilter(clientRequest, requestedOperatingSystem, item, maxProtocolVersion, maxVersion));

            var updateFinder = new ValidClientUpdateFinder(infoBridge, clientCandidates, verificationPredicates);
            var resultOfFindLatestForRequest = updateFinder.FindLatestForRequest(clientRequest);

            // When a client update is found, the full set from the finder is returned, brand and
            // JRE included.
            if (resultOfFindLatestForRequest.ClientUpdate != null)
            {
                return new LatestUpdatesLoadResult
                {
                    Client = resultOfFindLatestForRequest.ClientUpdate.Client,
                    Updater = resultOfFindLatestForRequest.ClientUpdate.Updater,
                    Brand = resultOfFindLatestForRequest.BrandUpdate,
                    Jre = resultOfFindLatestForRequest.JreUpdate
                };
            }

            // With no client update, brand or JRE updates alone are offered only when this flag
            // allows it.
            if (!allowOnlyJreBrandUpdates)
            {
                infoBridge.AddMessage(clientRequest, UpdateInfoConsumerMessage.AllowOnlyJreBrandUpdatesDisabled);
                return new LatestUpdatesLoadResult();
            }

            var brand = FindBrandThatIsCompatibleWithRequest(resultOfFindLatestForRequest);
            var jre = FindJreThatIsCompatibleWithRequest(resultOfFindLatestForRequest);

            // Nothing to update, so the result is empty and no message is sent.
            if (brand == null && jre == null)
            {
                return new LatestUpdatesLoadResult();
            }

            // The updater must match the installed client's version and protocol, because no
            // client update is delivered on this path.
            var updater = FindUpdaterThatIsCompatibleWithRequest();

            if (updater == null)
            {
                // The brand and JRE are still returned, with a null updater, after the message.
                infoBridge.AddMessage(clientRequest, UpdateInfoConsumerMessage.UpdatesAvailableForRequestButUpdaterUnavailable);
            }

            return new LatestUpdatesLoadResult
            {
                Updater = updater,
                Brand = brand,
                Jre = jre
            };
        }

        /// <summary>
        /// A candidate must be strictly newer than the request and no newer than maxVersion, which
        /// is 9999.0 when none is given. Its protocol must run from 61 up to
        /// Globals.MaxGen3ProtocolVersion and the optional maxProtocolVersion, and its operating
        /// system and edition must match. For example, with request 5.2, an item 5.3 with protocol
        /// 65 passes only if maxProtocolVersion is null or at least 65.
        /// </summary>
        private static bool ClientUpdateFilter(IClientRequest request, string operatingSystem, in ClientUpdates.Item item, int? maxProtocolVersion, Version maxVersion)
        {
            if (maxVersion == null)
            {
                maxVersion = new Version(9999, 0);
            }

            var matches = item.Version > request.Version
                && item.Version <= maxVersion
                && item.ProtocolVersion >= 61
                && item.ProtocolVersion <= Globals.MaxGen3ProtocolVersion
                && (!maxProtocolVersion.HasValue || item.ProtocolVersion <= maxProtocolVersion.Value)
                && item.OperatingSystem.SameText(operatingSystem)
                && item.Edition == request.Type;

            return matches;
        }

        private UpdaterUpdates.Item FindUpdaterThatIsCompatibleWithRequest()
        {
            // The first matching updater is taken, so the order of allUpdates.UpdaterUpdates
            // decides between duplicates.
            var updaterItem = allUpdates.UpdaterUpdates.FirstOrDefault(update =>
            {
                var sameVersion = update.Version.Equals(clientRequest.Version);
                var sameProtocol = clientRequest.ProtocolVersion.Equals(update.ProtocolVersion);

                return sameVersion && sameProtocol;
            });

            return updaterItem;
        }

        private JreUpdates.Item FindJreThatIsCompatibleWithRequest(ValidClientUpdateFinder.FindLatestForRequestResult resultOfFindLatestForRequest)
        {
            JreUpdates.Item jre = null;

            // A new JRE is sought only when the finder returned none, or when its JRE suits the
            // request and is not older than the installed one; otherwise the result is null.
            if (resultOfFindLatestForRequest.JreUpdate == null ||
                (verificationPredicates.RequestedJreIsCompatible(resultOfFindLatestForRequest.JreUpdate) &&
                 verificationPredicates.UpdateNewerThanOrSameAsRequest(resultOfFindLatestForRequest.JreUpdate)))
            {
                jre = allUpdates.JreUpdates.FirstOrDefault(update =>
                    verificationPredicates.RequestAppliesTo(update) &&
                    verificationPredicates.UpdateNewerThanRequest(update));
            }

            return jre;
        }

        private BrandUpdates.Item FindBrandThatIsCompatibleWithRequest(ValidClientUpdateFinder.FindLatestForRequestResult resultOfFindLatestForRequest)
        {
            var brand = resultOfFindLatestForRequest.BrandUpdate;
            var requestedBrandCompatibilityVersion = clientRequest.BrandCompatibilityVersion;

            // The finder's brand is kept. A search runs only when there is none and the request
            // reports a nonzero brand compatibility version, and it takes the first brand that
            // applies and is strictly newer.
            if (requestedBrandCompatibilityVersion != 0 && brand == null)
            {
                brand = allUpdates.BrandUpdates.FirstOrDefault(update =>
                    verificationPredicates.RequestAppliesTo(update) &&
                    verificationPredicates.UpdateNewerThanRequest(update));
            }

            return brand;
        }
    }
}
