/*
 * Builds a loader for one request, scanning the directories chosen by the request's group name and
 * passing the version and protocol limits through unchanged.
 */
using System;

namespace Garmevan.StoragePlatform.Common.BackupClient.Update
{
    public static class LatestUpdatesLoaderSupplier
    {
        public static ILatestUpdatesLoader Loader(IClientRequest request, int? maxProtocolVersion,
            Version maxVersion, bool allowOnlyJreBrandUpdates)
        {
            var applicableAllUpdates = AllUpdates.Get(new ByGroupDirectorySupplier(request.GroupName));
            return new LatestUpdatesLoader(request, applicableAllUpdates, maxProtocolVersion, maxVersion, allowOnlyJreBrandUpdates);
        }
    }
}
