using System;
using System.IO;
using Garmevan.StoragePlatform.Setup.InstallationWizard;
using Xunit;

namespace Garmevan.StoragePlatform.Setup.Tests
{
    /// <summary>
    /// The files a user changed in the install folder are kept over an upgrade: backed up before
    /// the MSI runs and put back after it.
    /// </summary>
    public class UpgradeBackupServiceTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "setup-tests-" + Guid.NewGuid().ToString("N"));
        private readonly string install;
        private readonly string backup;

        public UpgradeBackupServiceTests()
        {
            install = Path.Combine(root, "SP");
            backup = Path.Combine(root, "backup");
            Directory.CreateDirectory(install);
        }

        public void Dispose()
        {
            if (Directory.Exists(root))
                Directory.Delete(root, true);
        }

        private static void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        [Fact]
        public void StorageServerFolderLiesUnderTheInstallFolder()
        {
            var paths = new PathManager(install);

            Assert.Equal(Path.Combine(install, "StorageServer"), paths.StorageServerInstallFolder);
            Assert.False(paths.StorageServerInstallFolderExists);
            Directory.CreateDirectory(Path.Combine(install, "StorageServer"));
            Assert.True(paths.StorageServerInstallFolderExists);
        }

        [Fact]
        public void RestorePutsKeptFilesBackOverTheUpgradeAndIntoTheNewStorageServerFolder()
        {
            var service = new UpgradeBackupService(new PathManager(install), backup);
            service.BackupModifiedFiles();
            Assert.True(Directory.Exists(backup));

            // What the backup holds: the user's versions, by their path in the install folder.
            Write(Path.Combine(backup, "conf", "a.xml"), "user");
            Write(Path.Combine(backup, "Web.custom.config"), "user custom");
            Write(Path.Combine(backup, "gone.xml"), "user gone");

            // The upgrade writes its own a.xml, moves the storage server into its own folder and
            // drops gone.xml and the custom config.
            Write(Path.Combine(install, "conf", "a.xml"), "new");
            Write(Path.Combine(install, "StorageServer", "conf", "a.xml"), "new");

            service.RestoreModifiedFiles();

            Assert.Equal("user", File.ReadAllText(Path.Combine(install, "conf", "a.xml")));
            Assert.Equal("user", File.ReadAllText(Path.Combine(install, "StorageServer", "conf", "a.xml")));
            Assert.Equal("user custom", File.ReadAllText(Path.Combine(install, "Web.custom.config")));
            Assert.Equal("user custom", File.ReadAllText(Path.Combine(install, "StorageServer", "Web.custom.config")));
            Assert.False(File.Exists(Path.Combine(install, "gone.xml")));
        }
    }
}
