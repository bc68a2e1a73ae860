using System;
using System.Collections.Generic;
using System.IO;
using Garmevan.StoragePlatform.Setup.InstallationWizard;
using Xunit;

namespace Garmevan.StoragePlatform.Setup.Tests
{
    /// <summary>
    /// What the installer finds before it installs: the merged status of the AccountServer and
    /// StorageServer packages, the install folder and the upgrade check. Windows Installer is not
    /// here, so no package is found installed and nothing is to be installed.
    /// </summary>
    public class UpgradeStatusTests
    {
        [Fact]
        public void NothingInstalledMergesToAFreshInstallInTheDefaultFolder()
        {
            Global.InstallOptions.Clear();
            var steps = new List<string>();

            var status = Global.DetermineUpgradesAndSetInstallLocation(steps.Add);

            Assert.Equal(new Version(), status.HighestVersionInstalled);
            Assert.Equal(new Version(), status.HighestVersionInstalledAs);
            Assert.Equal(new Version(), status.HighestVersionInstalledSs);
            Assert.Equal(new Version(), status.VersionToBeInstalled);
            Assert.False(status.UpgradeFromRelated || status.InstallSameAgain || status.SameVersionFound || status.NewerVersionFound);
            Assert.Null(status.InstallLocation);
            Assert.Same(status, Global.DetermineUpgrades());

            var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            var sep = Path.DirectorySeparatorChar;
            Assert.Equal(programFiles + sep + "Garmevan Pro" + sep + "Storage Platform", Global.GetInstallOption("INSTALLFOLDER"));
        }

        [Fact]
        public void InstallsOlderThanTheMinimumAreRefusedUnlessChecksAreIgnored()
        {
            try
            {
                Global.ignoreUpgradeChecks = false;
                var refused = Global.CheckServersForCompatibility();
                Assert.False(refused.Item1);
                Assert.Contains("Minimum of 20.1.0 is required", refused.Item2);

                Global.ignoreUpgradeChecks = true;
                Assert.True(Global.CheckServersForCompatibility().Item1);
            }
            finally
            {
                Global.ignoreUpgradeChecks = false;
            }
        }
    }
}
