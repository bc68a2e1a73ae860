/*
 * Server file backup contract. Both backup flags default to false, and segments arrive as a
 * Stream.
 */
using System.IO;

namespace Garmevan.StoragePlatform.Common.Interface
{
  public interface ISPServerBackupHelper
  {
    void BackupServerFiles(bool includeInstallationFolder = false, bool throwErrors = false);

    void StoreFilesFromSegments(Stream segments);
  }
}
