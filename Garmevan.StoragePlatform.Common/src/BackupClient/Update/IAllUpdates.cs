/*
 * Exposes four update collections (client, updater, JRE and brand), each as a sequence of its
 * update class's nested Item type.
 */
using System.Collections.Generic;

namespace Garmevan.StoragePlatform.Common.BackupClient.Update
{
    public interface IAllUpdates
    {
        IEnumerable<ClientUpdates.Item> ClientUpdates { get; }
        IEnumerable<UpdaterUpdates.Item> UpdaterUpdates { get; }
        IEnumerable<JreUpdates.Item> JreUpdates { get; }
        IEnumerable<BrandUpdates.Item> BrandUpdates { get; }
    }
}
