/*
 * Runs the built StorageServer through dotnet with argument lines like the wizard's. Each test
 * gets its own temporary root for settings and logs. The settings the server writes are read back
 * through SettingsManager. Run finds the solution folder by walking up from the test binaries, and
 * it returns null if the server does not exit in time. In installed mode the SettingsFolder
 * variable is removed. That test then looks for Settings.xml under CommonApplicationData, in
 * Garmevan Pro and the service name, and deletes that folder itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Setup.ConfigurationWizard;
using Renvinex.Utilities.Settings;
using Xunit;
using InstallerGlobal = Garmevan.StoragePlatform.Setup.InstallationWizard.Global;

namespace Garmevan.StoragePlatform.Setup.Tests
{
    /// <summary>
    /// The built StorageServer executable (the StorageServer project's output) started with the argument line of the wizard, as one string
    /// that the process start splits as Windows does, in a temporary settings folder.
    /// </summary>
    public class WizardServerLineTests : IDisposable
    {
        /// <summary>
        /// A new root per test instance, so parallel or repeated runs do not share settings or
        /// logs.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "sp-wizard-ss-" + Guid.NewGuid().ToString("N"));

        public WizardServerLineTests()
        {
            // The options are static and shared, so they are cleared and the StorageServer service
            // name is set again for each test.
            InstallerGlobal.InstallOptions.Clear();
            InstallerGlobal.CommandLineParams = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            InstallerGlobal.SetInstallOption("SS_SERVICE_NAME", "SS_Service");
            Directory.CreateDirectory(root);
        }

        private string SettingsFolder => Path.Combine(root, "settings");

        /// <summary>
        /// Runs StorageServer with the line; its exit code, or null when it still ran after a minute. An installed service
        /// runs with no SettingsFolder variable.
        /// </summary>
        private int? Run(string line, bool installed = false)
        {
            // Walks up from the test output folder until one holds StoragePlatform.sln; the
            // server's Debug net10.0 build is found from there.
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "StoragePlatform.sln")))
            {
                dir = dir.Parent;
            }
            // The whole line is appended after the quoted dll path as one argument string, so its
            // own quoting decides how it is split.
            var info = new ProcessStartInfo("dotnet", "\"" + Path.Combine(dir.FullName, "StorageServer", "bin", "Debug", "net10.0", "StorageServer.dll") + "\" " + line)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = root,
            };
            // Removing the variable also drops any copy this process inherited from its own
            // environment.
            if (installed)
            {
                info.Environment.Remove("SettingsFolder");
            }
            else
            {
                info.Environment["SettingsFolder"] = SettingsFolder;
            }
            // Logs go under the test root in both modes.
            info.Environment["LogsFolder"] = Path.Combine(root, "logs");
            using (var process = Process.Start(info))
            {
                // Output is redirected and read asynchronously, so a full pipe cannot block the
                // server while WaitForExit waits.
                process.OutputDataReceived += (s, e) => { };
                process.BeginOutputReadLine();
                // 60000 ms is the one-minute limit.
                if (process.WaitForExit(60000))
                {
                    return process.ExitCode;
                }
                // Kill(true) also ends child processes; null tells the caller the server did not
                // exit in time.
                process.Kill(true);
                return null;
            }
        }

        [Fact]
        public void ServiceInstallEndsWithAnErrorThatItNeedsTheWindowsServiceManager()
        {
            // ControlInstall.InstallService's line, which the wizard waits on.
            string logFile = Path.Combine(root, "Logs", "ServiceInstall.log");
            Directory.CreateDirectory(Path.GetDirectoryName(logFile));

            // The install must fail with a non-zero code. The log file it was told to use must say
            // why.
            int? exitCode = Run(" /ServiceName=SS_Service -install /logfile=\"" + logFile + "\"");

            Assert.NotNull(exitCode);
            Assert.NotEqual(0, exitCode);
            Assert.Contains("needs the Windows service manager", File.ReadAllText(logFile));
        }

        [Fact]
        public void AnAdminPasswordHoldingAnEqualsSignIsStoredWhole()
        {
            // The password holds a quote, backslashes, a space and an equals sign. All of these
            // must survive the wizard's quoting, the process split and the server's parsing.
            const string password = "Q\"uo\\te=7 x\\";
            InstallerGlobal.SetInstallOption("ADMINPASSWORD", password);
            InstallerGlobal.SetInstallOption("DATAFOLDER", Path.Combine(root, "data"));
            InstallerGlobal.SetInstallOption("SSPUBLICIP", "127.0.0.1");
            InstallerGlobal.SetInstallOption("SSPUBLICPORT", "18443");

            // Exit code 0 means -Configure succeeded and wrote Settings.xml under SettingsFolder.
            Assert.Equal(0, Run(ConfigureArguments.GetSSArguments()));

            var saved = new SSSettings();
            SettingsManager.Load(Path.Combine(SettingsFolder, "Settings.xml"), saved, false);
            Assert.Equal(password, saved.AdminPass);
        }

        [Fact]
        public void AnInstalledServerKeepsItsSettingsWhereTheWizardReadsItsGuid()
        {
            // A unique service name, so its settings folder under CommonApplicationData does not
            // collide with another run.
            string serviceName = "SS_Test_" + Guid.NewGuid().ToString("N");
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Garmevan Pro", serviceName);
            InstallerGlobal.SetInstallOption("SS_SERVICE_NAME", serviceName);
            try
            {
                // The first -Configure in installed mode must create Settings.xml in the folder
                // the wizard reads.
                Assert.Equal(0, Run("-ServiceName=" + serviceName + " -Configure DATAFOLDER=\"" + Path.Combine(root, "data") + "\"", true));
                Assert.True(File.Exists(Path.Combine(folder, "Settings.xml")));

                // The guid the wizard registers with the account server is the one the server reads at its next start.
                string guid = Guid.NewGuid().ToString();
                ConfigureArguments.SetStorageServerGuid(guid);
                // This -Configure changes only the port. The saved settings must show the new port
                // and still hold the guid written by SetStorageServerGuid.
                Assert.Equal(0, Run("-ServiceName=" + serviceName + " -Configure SSPUBLICPORT=18443", true));
                var saved = new SSSettings();
                SettingsManager.Load(Path.Combine(folder, "Settings.xml"), saved, false);
                Assert.Equal((guid, (ushort)18443), (saved.ServerGuid, saved.PublicPort));
            }
            finally
            {
                // This folder lies outside root, so Dispose would not remove it.
                Directory.Delete(folder, true);
            }
        }

        public void Dispose()
        {
            // An IOException while deleting the root is ignored, so failed cleanup does not fail
            // the test.
            try
            {
                Directory.Delete(root, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
