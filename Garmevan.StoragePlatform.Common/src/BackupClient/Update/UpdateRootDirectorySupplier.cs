/*
 * Supplies only the configured update search path, with no group subfolders, as the directory list
 * to scan.
 */
using System.Collections.Generic;

namespace Garmevan.StoragePlatform.Common.BackupClient.Update
{
    public class UpdateRootDirectorySupplier : IDirectorySupplier
    {
        public IEnumerable<string> GetDirectories()
        {
            return new List<string> { Globals.BaseSettings.UpdateSearchPath };
        }
    }
}
