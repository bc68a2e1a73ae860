/*
 * Yields a sequence of directory strings for callers to enumerate.
 */
using System.Collections.Generic;

namespace Garmevan.StoragePlatform.Common.BackupClient.Update
{
    public interface IDirectorySupplier
    {
        IEnumerable<string> GetDirectories();
    }
}
