/*
 * Predicates that test brand, client and JRE items against one client request and its operating
 * system. Both are fixed at construction along with the JVM's update architecture. Subclasses
 * supply only how a JRE's compatibility is judged; brand checks compare brand id, edition, the
 * major brand version and newness.
 */
using Garmevan.StoragePlatform.Common.BackupClient.Update;
using Renvinex.Utilities.Strings;
using System;
using System.Linq;

namespace Garmevan.StoragePlatform.Common.BackupClient.Update
{
    public abstract class SharedUpdateVerificationPredicates
    {
        private readonly string requestedOperatingSystem;
        private readonly IClientRequest clientRequest;
        private readonly string requestUpdateArchitecture;

        internal SharedUpdateVerificationPredicates(string requestedOperatingSystem, IClientRequest clientRequest)
        {
            this.requestedOperatingSystem = requestedOperatingSystem;
            this.clientRequest = clientRequest;
            this.requestUpdateArchitecture = ExtractArchClientRequest(clientRequest);
        }

        private static string ExtractArchClientRequest(IClientRequest clientRequest)
        {
            return clientRequest.JVM.UpdateArchitecture;
        }

        public bool IsCompatible(BrandUpdates.Item brandUpdateItem, ClientUpdates.Item clientUpdateItem)
        {
            // A brand item's compatibility is its major version, so brand 4.1 suits clients built
            // for brand compatibility 4.
            return clientUpdateItem.BrandCompatibility == brandUpdateItem.BrandCompatibility;
        }

        public bool RequestedBrandIsCompatible(ClientUpdates.Item clientUpdateItem)
        {
            return clientRequest.BrandCompatibilityVersion == clientUpdateItem.BrandCompatibility;
        }

        public bool RequestAppliesTo(BrandUpdates.Item filteredItem)
        {
            return BrandIdEditionSupportedByRequest(filteredItem) && RequestedBrandIsCompatible(filteredItem);
        }

        public bool BrandIdEditionSupportedByRequest(BrandUpdates.Item filteredItem)
        {
            var requestBrand = clientRequest.Brand;
            // Uses the cached lower-case id; the edition must equal the request's type exactly.
            return filteredItem.BrandIdLowerCase.SameText(requestBrand) && filteredItem.Edition == clientRequest.Type;
        }

        public bool UpdateNewerThanRequest(BrandUpdates.Item brandUpdateItem)
        {
            // Strictly greater, so an equal brand version does not count as an update.
            return brandUpdateItem.BrandVersion > clientRequest.BrandVersion;
        }

        public bool JreOsArchBitnessSupportedByRequest(JreUpdates.Item filteredItem)
        {
            return filteredItem.OperatingSystem.SameText(requestedOperatingSystem) && ArchitectureSupportedByRequest(filteredItem);
        }

        private bool ArchitectureSupportedByRequest(JreUpdates.Item filteredItem)
        {
            // When the JVM reports no update architecture, only bitness is compared, taken from
            // the OS architecture string.
            if (requestUpdateArchitecture == null)
                return GetRequestedBitness() == filteredItem.Bitness;

            // Otherwise the strings must be equal; for example, "x86_64" matches only an item with
            // architecture x86 and bitness 64.
            return requestUpdateArchitecture == filteredItem.UpdateArchitecture;
        }

        private int GetRequestedBitness()
        {
            // Any architecture containing "64", such as "amd64", counts as 64-bit; all others,
            // such as "x86", count as 32-bit.
            if (!clientRequest.JVM.OSArchitecture.Contains("64"))
            {
                return 32;
            }

            return 64;
        }

        public bool RequestAppliesTo(JreUpdates.Item filteredItem)
        {
            // A JRE applies when the subclass accepts its compatibility and its OS, architecture
            // and bitness fit the request.
            return RequestedJreIsCompatible(filteredItem) && JreOsArchBitnessSupportedByRequest(filteredItem);
        }

        public abstract bool RequestedJreIsCompatible(JreUpdates.Item jreUpdatesItem);

        public bool RequestedBrandIsCompatible(BrandUpdates.Item brandUpdatesItem)
        {
            return clientRequest.BrandCompatibilityVersion == brandUpdatesItem.BrandCompatibility;
        }

        protected IClientRequest ClientRequest => clientRequest;
    }
}
