/*
 * Checks how command-line parameters turn into install options. It also checks that the
 * configuration wizard's Global reads and writes the same option store as the installer's Global.
 */
using System;
using System.Collections.Generic;
using Garmevan.StoragePlatform.Setup.InstallationWizard;
using Xunit;

// The wizards keep their options in static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Garmevan.StoragePlatform.Setup.Tests
{
    public class InstallOptionsTests
    {
        [Fact]
        public void CommandLineValuesBecomeInstallOptionsAndBareSwitchesBecomeOne()
        {
            // The dictionary ignores case, so "installfolder" on the command line is found by the
            // "INSTALLFOLDER" lookup.
            Global.InstallOptions.Clear();
            Global.CommandLineParams = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["installfolder"] = @"D:\SP",
                ["INSTALLSTORAGESERVER"] = null,
            };

            Global.TransferCommandLineParamToInstallOptions("INSTALLFOLDER");
            Global.TransferCommandLineParamToInstallOptions("INSTALLSTORAGESERVER");
            // KEY is not on the command line, so no option is created for it, not even one with a
            // null value.
            Global.TransferCommandLineParamToInstallOptions("KEY");

            Assert.Equal(@"D:\SP", Global.GetInstallOption("INSTALLFOLDER"));
            // A bare switch carries a null value and becomes the option value "1".
            Assert.Equal("1", Global.GetInstallOption("INSTALLSTORAGESERVER"));
            Assert.Null(Global.GetInstallOption("KEY"));
            Assert.False(Global.InstallOptions.ContainsKey("KEY"));
        }

        [Fact]
        public void ConfigurationWizardReadsAndChangesTheInstallersOptions()
        {
            Global.InstallOptions.Clear();
            Global.SetInstallOption("DATAFOLDER", "/data");

            // The value is set through the installer's Global and read through the configuration
            // wizard's, so they share one store.
            Assert.Equal("/data", ConfigurationWizard.Global.GetInstallOption("DATAFOLDER"));
            ConfigurationWizard.Global.ClearInstallOption("DATAFOLDER");
            Assert.Null(Global.GetInstallOption("DATAFOLDER"));
            ConfigurationWizard.Global.SetInstallOption("SSPUBLICPORT", "8443");
            Assert.Equal("8443", Global.GetInstallOption("SSPUBLICPORT"));
        }
    }
}
