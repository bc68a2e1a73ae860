/*
 * Decides whether a JRE update suits a requesting backup client by matching compatibility labels
 * as text and comparing package versions with the JRE package version recorded in the request. The
 * base class holds the requested operating system and the client request, and each version and
 * label check here reads that request.
 */
using System;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.Common.BackupClient.Update
{
    public class ByJreCompatibilityVerifier : SharedUpdateVerificationPredicates, IUpdateVerificationPredicates
    {
        internal ByJreCompatibilityVerifier(string requestedOperatingSystem, IClientRequest clientRequest) : base(requestedOperatingSystem, clientRequest)
        {
        }

        public bool IsCompatible(JreUpdates.Item jreUpdateItem, ClientUpdates.Item clientUpdateItem)
        {
            return Comparison.SameText(jreUpdateItem.Compatibility, clientUpdateItem.JreCompatibility);
        }

        public bool UpdateNewerThanRequest(JreUpdates.Item jreUpdate)
        {
            // Strictly greater, so the package the client already runs does not count as newer.
            return jreUpdate.PackageVersion > ClientRequest.JrePackageVersion;
        }

        public override bool RequestedJreIsCompatible(JreUpdates.Item jreUpdateItem)
        {
            return Comparison.SameText(ClientRequest.JreCompatibility, jreUpdateItem.Compatibility);
        }

        public bool UpdateNewerThanOrSameAsRequest(JreUpdates.Item jreUpdate)
        {
            return jreUpdate.PackageVersion >= ClientRequest.JrePackageVersion;
        }

        public bool JreUpdateOlderThanLegacyClientUpdate(JreUpdates.Item jreUpdateItem, ClientUpdates.Item clientUpdateItem)
        {
            // Always false in this verifier, so the legacy Java dependency of a client update is
            // not checked.
            return false;
        }
    }
}
