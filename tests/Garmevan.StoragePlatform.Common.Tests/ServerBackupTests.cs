using System.Collections.Generic;
using System.IO;
using Garmevan.StoragePlatform.Common;
using Renvinex.Utilities.Compression.Zip;
using Renvinex.Utilities.Settings;
using Xunit;

namespace Garmevan.StoragePlatform.Common.Tests
{
    /// <summary>
    /// The backup of the server's own files (<see cref="SPServerBackupHelper"/>): a zip encrypted
    /// with the admin password that restores the settings files.
    /// </summary>
    public class ServerBackupTests : CommonTestContext
    {
        private static Dictionary<string, string> Restore(string zipPath, string password)
        {
            var files = new Dictionary<string, string>();
            using (var zip = new ZipInputStream(File.OpenRead(zipPath)) { Password = password })
            {
                ZipEntry entry;
                while ((entry = zip.GetNextEntry()) != null)
                {
                    if (!entry.IsDirectory)
                    {
                        files[entry.FileName] = new StreamReader(zip).ReadToEnd();
                    }
                }
            }

            return files;
        }

        [Fact]
        public void BackupZipRestoresTheSettingsWithTheAdminPassword()
        {
            Settings.PublicPort = 8443;
            SettingsManager.Save(Settings);
            string settingsText = File.ReadAllText(SettingsManager.SettingsFilePath);

            new SPServerBackupHelper(ExitSignalTimer.Instance).BackupServerFiles(throwErrors: true);

            string zipPath = Path.Combine(Settings.ServerBackupPath, "Backup.zip");
            Assert.True(File.Exists(zipPath));
            Assert.DoesNotContain("8443", File.ReadAllText(zipPath));
            Dictionary<string, string> restored = Restore(zipPath, Settings.AdminPass);
            Assert.Equal(settingsText, restored["Settings/Settings.xml"]);
        }

        [Fact]
        public void BackupZipDoesNotOpenWithAnotherPassword()
        {
            SettingsManager.Save(Settings);
            new SPServerBackupHelper(ExitSignalTimer.Instance).BackupServerFiles(throwErrors: true);

            Assert.ThrowsAny<System.Exception>(() => Restore(Path.Combine(Settings.ServerBackupPath, "Backup.zip"), "wrong-password"));
        }
    }
}
