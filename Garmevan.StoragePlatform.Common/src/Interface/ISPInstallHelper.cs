/*
 * Install contract with an IsUpdating flag. A string path binds to the string overload, and other
 * types bind to the object overload.
 */
namespace Garmevan.StoragePlatform.Common.Interface
{
  public interface ISPInstallHelper
  {
    bool IsUpdating
    {
      get;
    }

    bool BackupAndExecuteInstaller(
      object filePath);

    bool BackupAndExecuteInstaller(
      string filePath);
  }
}
