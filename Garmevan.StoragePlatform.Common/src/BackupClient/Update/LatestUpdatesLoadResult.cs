/*
 * Bundles the chosen client, updater, brand and JRE items; LatestUpdatesLoader returns all four
 * null when nothing applies.
 */
namespace Garmevan.StoragePlatform.Common.BackupClient.Update
{
    public class LatestUpdatesLoadResult
    {
        public ClientUpdates.Item Client { get; internal set; }

        public UpdaterUpdates.Item Updater { get; internal set; }

        public BrandUpdates.Item Brand { get; internal set; }

        public JreUpdates.Item Jre { get; internal set; }
    }
}
