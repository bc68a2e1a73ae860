/*
 * Contract to back up and later restore modified files, one call each.
 */
namespace Garmevan.StoragePlatform.Setup.InstallationWizard
{
    public interface IUpgradeBackupService
    {
        void BackupModifiedFiles();
        void RestoreModifiedFiles();
    }
}
