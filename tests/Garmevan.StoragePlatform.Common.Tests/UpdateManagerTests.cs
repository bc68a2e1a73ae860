/*
 * Checks how the update manager chooses backup-client updates and brand updates by file name
 * alone. Files go under "client" and "brand" folders below Settings.UpdateSearchPath. The names
 * carry the platform, the client type, a b-number for brand compatibility and a v-number for the
 * version. The tests expect the newest matching client whose brand compatibility has a brand
 * update to be chosen. A maximum version and malformed names are expected to narrow the choice.
 */
using System;
using System.IO;
using Garmevan.StoragePlatform.Common.BackupClient;
using Xunit;

namespace Garmevan.StoragePlatform.Common.Tests
{
    /// <summary>
    /// Backup-client update selection (<see cref="UpdateManager"/>) from the update folder.
    /// </summary>
    public class UpdateManagerTests : CommonTestContext
    {
        private void AddUpdate(string folder, string fileName)
        {
            // Every file gets the same three bytes, so only the folder and file name tell updates
            // apart.
            string path = Path.Combine(Settings.UpdateSearchPath, folder, fileName);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, new byte[] { 1, 2, 3 });
        }

        [Fact]
        public void NewestClientWithABrandUpdateIsChosen()
        {
            AddUpdate("client", "clientupdate_windows_ese_p65_j1.8_b2_v9.0.0.zip");
            AddUpdate("client", "clientupdate_windows_ese_p65_j1.8_b2_v9.1.0.zip");
            // Newer, but no brand update exists for its brand compatibility 3.
            AddUpdate("client", "clientupdate_windows_ese_p65_j1.8_b3_v9.2.0.zip");
            // Newer, but for another platform.
            AddUpdate("client", "clientupdate_linux_ese_p65_j1.8_b2_v9.3.0.zip");
            AddUpdate("brand", "brandupdate_ese_a5bp_v2.1.zip");

            // Expected trace: 9.3.0 is linux and 9.2.0 is b3, so both drop out; 9.1.0 beats 9.0.0.
            ClientUpdate client = UpdateManager.GetLatestClientUpdate("a5bp", "windows", ClientType.ESE, new Version(8, 0), null);

            Assert.NotNull(client);
            Assert.Equal(new Version(9, 1, 0), client.Version);
            Assert.Equal(2, client.BrandCompatibility);
            Assert.EndsWith("clientupdate_windows_ese_p65_j1.8_b2_v9.1.0.zip", client.FilePath);

            // The brand update is looked up with the chosen client's compatibility 2 and is
            // expected to be version 2.1.
            ClientUpdate brand = UpdateManager.GetLatestBrandUpdate("a5bp", client.BrandCompatibility, ClientType.ESE);
            Assert.Equal(new Version(2, 1), brand.Version);
        }

        [Fact]
        public void MaximumVersionAndBadFileNamesLimitTheChoice()
        {
            AddUpdate("client", "clientupdate_windows_ese_p65_j1.8_b2_v9.0.0.zip");
            AddUpdate("client", "clientupdate_windows_ese_p65_j1.8_b2_v9.1.0.zip");
            // "65" lacks the "p" the other names carry; 9.0.5 would otherwise be the newest
            // version under the 9.0.9 limit.
            AddUpdate("client", "clientupdate_windows_ese_65_j1.8_b2_v9.0.5.zip");
            AddUpdate("brand", "brandupdate_ese_a5bp_v2.1.zip");

            // Trace: 9.1.0 exceeds the 9.0.9 maximum and 9.0.5 has a bad name, so only 9.0.0 is
            // left.
            ClientUpdate client = UpdateManager.GetLatestClientUpdate("a5bp", "windows", ClientType.ESE, new Version(8, 0), new Version(9, 0, 9));

            Assert.Equal(new Version(9, 0, 0), client.Version);
        }
    }
}
