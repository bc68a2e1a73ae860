/*
 * Checks the exact argument lines that ConfigureArguments builds from the installer's static
 * option store for StorageServer and AccountServer. The option store and command-line parameters
 * are shared static state. The constructor resets them and sets both service names before every
 * test. The expected strings fix the layout: spacing around each item, the order of the parts, and
 * how quoted values are escaped. The slave test checks only parts of the line. It confirms that
 * automatic proxy, slave mode and no command-line switches each change which items appear.
 */
using System;
using System.Collections.Generic;
using Garmevan.StoragePlatform.Setup.ConfigurationWizard;
using Xunit;
using InstallerGlobal = Garmevan.StoragePlatform.Setup.InstallationWizard.Global;

namespace Garmevan.StoragePlatform.Setup.Tests
{
    /// <summary>
    /// The argument lines the last page of the configuration wizard hands to
    /// StorageServer.exe -Configure and AccountServer.exe -Configure.
    /// </summary>
    public class ConfigureArgumentsTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so this reset runs before every test and no
        /// option set by an earlier test leaks in.
        /// </summary>
        public ConfigureArgumentsTests()
        {
            InstallerGlobal.InstallOptions.Clear();
            InstallerGlobal.CommandLineParams = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            InstallerGlobal.SetInstallOption("AS_SERVICE_NAME", "AS_Service");
            InstallerGlobal.SetInstallOption("SS_SERVICE_NAME", "SS_Service");
        }

        [Fact]
        public void StorageServerLineQuotesThePasswordAndDataFolder()
        {
            // The password holds a quote and a trailing backslash. In the expected line the quote
            // is escaped with a backslash, and the trailing backslash is doubled so it cannot
            // escape the closing quote.
            InstallerGlobal.SetInstallOption("ADMINPASSWORD", "pa\"ss\\");
            // The trailing backslash of C:\Data\ is gone in the expected line, which holds
            // DATAFOLDER="C:\Data".
            InstallerGlobal.SetInstallOption("DATAFOLDER", @"C:\Data\");
            InstallerGlobal.SetInstallOption("SSPUBLICIP", "0.0.0.0");
            InstallerGlobal.SetInstallOption("SSPUBLICPORT", "8443");

            // The expected order is service name, then -Configure, then each option; the items are
            // separated by two spaces.
            Assert.Equal(
                " -ServiceName=SS_Service -Configure  ADMINPASSWORD=\"pa\\\"ss\\\\\" DATAFOLDER=\"C:\\Data\"  SSPUBLICIP=0.0.0.0  SSPUBLICPORT=8443 ",
                ConfigureArguments.GetSSArguments());
        }

        [Fact]
        public void AccountServerLineCarriesConnectionStringsProxyAndConfigureOptions()
        {
            // A bare switch is stored with a null value and appears in the line as "
            // -ManualActivation " with no value.
            InstallerGlobal.CommandLineParams["-ManualActivation"] = null;
            InstallerGlobal.SetInstallOption("INSTALLACCOUNTSERVER", "1");
            InstallerGlobal.SetInstallOption("INSTALLSTORAGESERVER", "0");
            InstallerGlobal.SetInstallOption("CONNECTIONSTRING", @"Data Source=(local)\SQLEXPRESS;Initial Catalog=StoragePlatform");
            InstallerGlobal.SetInstallOption("CONNECTIONSTRINGREPORTS", @"Data Source=(local)\SQLEXPRESS;Initial Catalog=StoragePlatformReports");
            // LSUSEPROXY does not appear in the line itself. With LSAUTOPROXY=0, the manual
            // LSPROXY and LSPROXYPORT values are passed on.
            InstallerGlobal.SetInstallOption("LSUSEPROXY", "1");
            InstallerGlobal.SetInstallOption("LSAUTOPROXY", "0");
            InstallerGlobal.SetInstallOption("LSPROXY", "u:p@proxy");
            InstallerGlobal.SetInstallOption("LSPROXYPORT", "8080");
            InstallerGlobal.SetInstallOption("ADMINPASSWORD", "secret");
            InstallerGlobal.SetInstallOption("KEY", "0123abcd-0123-0123-0123-0123456789ab");
            InstallerGlobal.SetInstallOption("ALLOWSTATS", "1");
            InstallerGlobal.SetInstallOption("ASPUBLICIP", "0.0.0.0");
            InstallerGlobal.SetInstallOption("ASPUBLICPORT", "443");

            // The expected order is: connection strings, proxy settings, command-line switches,
            // service name and settings flags, -Configure, then the configure options.
            Assert.Equal(
                " CONNECTIONSTRING=\"Data Source=(local)\\SQLEXPRESS;Initial Catalog=StoragePlatform\" " +
                " CONNECTIONSTRINGREPORTS=\"Data Source=(local)\\SQLEXPRESS;Initial Catalog=StoragePlatformReports\" " +
                " LSAUTOPROXY=0  LSPROXY=u:p@proxy  LSPROXYPORT=8080 " +
                " -ManualActivation  -ServiceName=AS_Service -settings.BindLocal=true -settings.IsSlave=False " +
                " -Configure  ADMINPASSWORD=\"secret\"  KEY=0123abcd-0123-0123-0123-0123456789ab  ALLOWSTATS=1 " +
                " ASPUBLICIP=0.0.0.0  ASPUBLICPORT=443 ",
                ConfigureArguments.GetASArguments());
        }

        [Fact]
        public void SlaveAccountServerWithAutoProxyIsMarkedSlaveAndRegistersNoStorageServer()
        {
            InstallerGlobal.SetInstallOption("INSTALLSLAVEACCOUNTSERVER", "1");
            InstallerGlobal.SetInstallOption("INSTALLSTORAGESERVER", "1");
            InstallerGlobal.SetInstallOption("LSUSEPROXY", "1");
            InstallerGlobal.SetInstallOption("LSAUTOPROXY", "1");
            // A manual proxy value left over from earlier is set, so the test can show it is
            // dropped once automatic proxy is on.
            InstallerGlobal.SetInstallOption("LSPROXY", "stale");

            var line = ConfigureArguments.GetASArguments();

            Assert.Contains(" -settings.IsSlave=True ", line);
            Assert.Contains(" LSAUTOPROXY=1 ", line);
            // With LSAUTOPROXY=1 the LSPROXY value is left out, even though it is set.
            Assert.DoesNotContain("LSPROXY=", line);
            Assert.DoesNotContain("-ManualActivation", line);
            // No StorageServerToAdd appears for a slave, even with INSTALLSTORAGESERVER=1.
            Assert.DoesNotContain("StorageServerToAdd", line);
        }
    }
}
