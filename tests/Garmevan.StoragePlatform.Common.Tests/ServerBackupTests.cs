/*
 * Saves the settings, runs SPServerBackupHelper.BackupServerFiles with throwErrors set, and opens
 * the Backup.zip it leaves in ServerBackupPath. Restore extracts every file entry with a password
 * into a dictionary keyed by its path inside the zip. One test compares the restored settings text
 * with the original, and the other checks that a wrong password fails.
 */
using System.Collections.Generic;
using System.IO;
using Garmevan.StoragePlatform.Common;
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
        /// <summary>Reads the files out of the zip with the password, as a restore does.</summary>
        private static Dictionary<string, string> Restore(string zipPath, string password)
        {
            var files = new Dictionary<string, string>();
            using (var zip = Ionic.Zip.ZipFile.Read(zipPath))
            {
                foreach (Ionic.Zip.ZipEntry entry in zip)
                {
                    if (!entry.IsDirectory)
                    {
                        var contents = new MemoryStream();
                        entry.ExtractWithPassword(contents, password);
                        contents.Position = 0;
                        // Keys keep the zip's own forward-slash paths, such as
                        // "Settings/Settings.xml".
                        files[entry.FileName] = new StreamReader(contents).ReadToEnd();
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
            // The port's digits must not show in the raw zip bytes, so the settings are not stored
            // as readable text.
            Assert.DoesNotContain("8443", File.ReadAllText(zipPath));
            Dictionary<string, string> restored = Restore(zipPath, Settings.AdminPass);
            // The restored entry must equal the settings file's text as it was read before the
            // backup ran.
            Assert.Equal(settingsText, restored["Settings/Settings.xml"]);
        }

        [Fact]
        public void BackupZipDoesNotOpenWithAnotherPassword()
        {
            SettingsManager.Save(Settings);
            new SPServerBackupHelper(ExitSignalTimer.Instance).BackupServerFiles(throwErrors: true);

            // Any exception counts, since the failure type for a wrong password isn't pinned.
            Assert.ThrowsAny<System.Exception>(() => Restore(Path.Combine(Settings.ServerBackupPath, "Backup.zip"), "wrong-password"));
        }
    }
}
