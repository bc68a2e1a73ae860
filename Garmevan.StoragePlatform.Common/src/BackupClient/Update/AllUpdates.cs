/*
 * Gathers the four update catalogs, for clients, updaters, JREs and brands, into one object. Get
 * loads each catalog from the same directory supplier and keeps only its Items, and the internal
 * setters let code in this assembly, such as FilterBy, build variants.
 */
using System.Collections.Generic;

namespace Garmevan.StoragePlatform.Common.BackupClient.Update
{
    public class AllUpdates : IAllUpdates
    {
        public static IAllUpdates Get(IDirectorySupplier directorySupplier)
        {
            return new AllUpdates
            {
                ClientUpdates = Garmevan.StoragePlatform.Common.BackupClient.Update.ClientUpdates.Load(directorySupplier).Items,
                UpdaterUpdates = Garmevan.StoragePlatform.Common.BackupClient.Update.UpdaterUpdates.Load(directorySupplier).Items,
                JreUpdates = Garmevan.StoragePlatform.Common.BackupClient.Update.JreUpdates.Load(directorySupplier).Items,
                BrandUpdates = Garmevan.StoragePlatform.Common.BackupClient.Update.BrandUpdates.Load(directorySupplier).Items
            };
        }

        public IEnumerable<ClientUpdates.Item> ClientUpdates { get; internal set; }
        public IEnumerable<UpdaterUpdates.Item> UpdaterUpdates { get; internal set; }
        public IEnumerable<JreUpdates.Item> JreUpdates { get; internal set; }
        public IEnumerable<BrandUpdates.Item> BrandUpdates { get; internal set; }
    }
}
