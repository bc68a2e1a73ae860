using System;

namespace Garmevan.StoragePlatform.Common.BackupClient
{
    /// <summary>A feature (plugin) that an account used, and when it last did.</summary>
    public class FeatureUsageResponse
    {
        public int PluginNr { get; set; }

        public string Feature { get; set; }

        public DateTime LastUsedDate { get; set; }
    }
}
