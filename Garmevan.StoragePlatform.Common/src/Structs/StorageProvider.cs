/*
 * Settings record for one cloud storage provider, holding its identifier, its provider kind, its
 * credentials (tagged Encrypted), a base location and a region endpoint.
 */
using Garmevan.StoragePlatform.Common.Enums;
using Renvinex.Utilities.Settings.Attributes;

namespace Garmevan.StoragePlatform.Common.Structs
{
    public class StorageProvider
    {
        public string ProviderId { get; set; }
        public CloudProvider Provider { get; set; }

        [Encrypted]
        public string Credentials { get; set; }
        public string BaseLocation { get; set; }
        public string RegionEndpoint { get; set; }
    }
}
