/*
 * Decides JRE update eligibility by comparing versions with the JVM version the client reports,
 * not with its JRE package version. Label matching is used only in IsCompatible, between a JRE
 * update and a client update. The request-compatibility checks also require the same minor
 * version, so an update from another minor line never counts as compatible.
 */
using System;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.Common.BackupClient.Update
{
    public class ByJreVersionVerifier : SharedUpdateVerificationPredicates, IUpdateVerificationPredicates
    {
        internal ByJreVersionVerifier(string requestedOperatingSystem, IClientRequest clientRequest) : base(requestedOperatingSystem, clientRequest)
        { }

        public bool IsCompatible(JreUpdates.Item jreUpdateItem, ClientUpdates.Item clientUpdateItem)
        {
            return Comparison.SameText(jreUpdateItem.Compatibility, clientUpdateItem.JreCompatibility);
        }

        public bool UpdateNewerThanRequest(JreUpdates.Item jreUpdate)
        {
            // Unlike UpdateNewerThanOrSameAsRequest, this applies no minor-version limit.
            return jreUpdate.PackageVersion > ClientRequest.JVM.Version;
        }

        public override bool RequestedJreIsCompatible(JreUpdates.Item jreUpdateItem)
        {
            return jreUpdateItem.PackageVersion.Minor == ClientRequest.JVM.Version.Minor;
        }

        public bool UpdateNewerThanOrSameAsRequest(JreUpdates.Item jreUpdate)
        {
            // Example: with a client JVM of minor 8, an update of minor 8 at the same or a higher
            // version passes, while an update of minor 11 fails even though it is higher.
            return jreUpdate.PackageVersion.Minor == ClientRequest.JVM.Version.Minor
                   && jreUpdate.PackageVersion >= ClientRequest.JVM.Version;
        }

        public bool JreUpdateOlderThanLegacyClientUpdate(JreUpdates.Item jreUpdateItem, ClientUpdates.Item clientUpdateItem)
        {
            // A null legacy dependency means there is no lower bound, so the result is false.
            return clientUpdateItem.LegacyJavaDependency != null && jreUpdateItem.PackageVersion < clientUpdateItem.LegacyJavaDependency;
        }
    }

}
