/*
 * Read-only view of installer paths: the install folder, the storage server install folder and
 * whether it exists, and each service's MSI path.
 */
namespace Garmevan.StoragePlatform.Setup.InstallationWizard
{
    public interface IPathManager
    {        
        string StorageServerInstallFolder      { get; }
        string InstallFolder                   { get; }        
        bool   StorageServerInstallFolderExists{ get; }        
        string AccountServiceMsiPath           { get; }        
        string StorageServiceMsiPath           { get; }        
    }
}
