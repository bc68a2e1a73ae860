using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Setup;
using Garmevan.StoragePlatform.Setup.InstallationWizard;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DependencyCollector;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.WindowsServer;
using Microsoft.ApplicationInsights.WindowsServer.TelemetryChannel;
using Microsoft.Win32;
using Renvinex.Utilities.Concurrency;
using Renvinex.Utilities.Settings;
using Renvinex.Utilities.Strings;
using Conversion = Renvinex.Utilities.Strings.Conversion;

namespace Garmevan.StoragePlatform.Setup
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Raises the <see cref="E:System.Windows.Application.Startup" /> event.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">A <see cref="T:System.Windows.StartupEventArgs" /> that contains the event data.</param>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            try
            {
                if (GetLatestFrameworkRelease() < 394271)
                {
                    Global.LogOrShowMessage("You need .Net Framework 4.6.1" +
                                            " or later to install this application.", "Error", MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    Shutdown();
                    return; // shut down the app, unsupported/non-existing .net framework version found.
                }
                StopPerformanceTool(); // make sure VSPerfCmd.exe doesn't keep the files in use, which results in errors and a broken installation
                InitAppInsights();

                //Accept only certificates that pass standard validation, and the licence server's as the servers do.
                System.Net.ServicePointManager.ServerCertificateValidationCallback +=
                    OnServerCertificateValidation;
                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls |
                                                                  SecurityProtocolType.Tls11 |
                                                                  SecurityProtocolType.Tls12;
                Global.CommandLineParams = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (e.Args.Length > 0)
                {
                    var lines = Conversion.GetLines(Conversion.ToSingleLine(e.Args));
                    foreach (var line in lines)
                    {
                        Conversion.ExtractNameAndValue(line, out var name, out var value);
                        Global.CommandLineParams[name] = value;
                    }
                    Global.SfxLocation = Path.GetDirectoryName(e.Args[0]);
                    Global.CommandLineParams["SfxLocation"] = Global.SfxLocation;
                    Global.SfxPathFileName = e.Args[0];
                    Global.CommandLineParams["SfxPathFileName"] = Global.SfxPathFileName;
                }
                else
                {
                    Global.SfxLocation = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                    Global.CommandLineParams["SfxLocation"] = Global.SfxLocation;
                }

                if (Global.CommandLineParams.Remove("ignoreUpgradeChecks") ||
                    Global.CommandLineParams.Remove("-ignoreUpgradeChecks"))
                    Global.ignoreUpgradeChecks = true;

                if (Global.CommandLineParams.Remove("silent") || Global.CommandLineParams.Remove("-silent"))
                {
                    Global.Silent = true;
                    using (var m = Locks.GetMutex("StoragePlatformInstaller"))
                    {
                        if (m.WaitOne(new TimeSpan(0)))
                            try
                            {
                                //Silent invocation of the installer uses its own settings, not the UI settings from the previous run, so we put more effort into getting it right.                                
                                var windowMain = new InstallationWizard.WindowMain();
                                windowMain.DoSilentInstall();
                                TelemetryConfiguration.TelemetryChannel.Flush();
                                Shutdown();
                            }
                            finally
                            {
                                Locks.ReleaseMutex(m);
                            }
                        else
                        {
                            Global.LogOrShowMessage(
                                "Another instance of the SP installer is already running", "Error",
                                MessageBoxButton.OK, MessageBoxImage.Error);
                            Shutdown();
                        }
                    }
                }
                else
                    StartupUri = new Uri("src/InstallationWizard/WindowMain.xaml", UriKind.Relative);
            }
            catch (Exception ex)
            {
                Global.LogOrShowMessage("An exception occurred: " + ex.Message, "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK, ex);
                Shutdown(-1000);
            }
        }

        public static readonly TelemetryConfiguration TelemetryConfiguration = TelemetryConfiguration.CreateDefault();

        private static void InitAppInsights()
        {
            var tc = TelemetryConfiguration;
            tc.InstrumentationKey = "YOUR_INSTRUMENTATION_KEY";
            var stc = new ServerTelemetryChannel();
            var tmpDir = Formatting.CombinePath(SettingsManager.SettingsFolder, "Telemetry");
            Directory.CreateDirectory(tmpDir);
            stc.StorageFolder = tmpDir;
            stc.Initialize(tc);
            tc.TelemetryChannel = stc;
            tc.TelemetryInitializers.Add(new DeviceTelemetryInitializer());
            new UnhandledExceptionTelemetryModule().Initialize(tc);
            new UnobservedExceptionTelemetryModule().Initialize(tc);
            new DependencyTrackingTelemetryModule().Initialize(tc);
            SPService.AddAppInsightsLogTarget(NLog.LogLevel.Info);

            Global.TelemetryClient = new Microsoft.ApplicationInsights.TelemetryClient(tc);
        }

        /// <summary>
        /// This is a fix for loading the installer on a system that has Visual Studio 2015 installed, but not Windows Performance tools.
        /// Trying to load the installer with Visual Studio 2015 results in performance tools being started that require other performance tools, which result in even more tools being installed.
        /// This makes it likely that billions of files need to be installed which will cause the installation of the installer to fail.
        /// We have the same problem when upgrading through a kickstart, because the upgrade is done using the installer.
        /// This method works around that issue to prevent the installer from failing in case someone wants to run Visual Studio from the machine on which we install the installer.
        /// </summary>
        private static void StopPerformanceTool()
        {
            try
            {
                // Find VSPerfCmd.exe
                var programFilesPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
                var vsPerfCmdPath = Path.Combine(programFilesPath, "Microsoft Visual Studio 14.0", "Team Tools",
                    "Performance Tools", "x64", "VSPerfCmd.exe");
                if (File.Exists(vsPerfCmdPath))
                {
                    // Find the instrumented version of StorageServer.exe and AccountServer.exe
                    var spPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                        "Renvinex Backup Pro", "Storage Platform");
                    if (!Directory.Exists(spPath))
                        spPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                            "Garmevan Pro", "Storage Platform");
                    var instrumentedPdb = Path.Combine(spPath, "AccountServer.instr.pdb");
                    if (File.Exists(instrumentedPdb))
                    {
                        var asPath = Path.Combine(spPath, "AccountServer.exe");
                        if (File.Exists(asPath))
                        {
                            var start = new ProcessStartInfo
                            {
                                FileName = asPath,
                                Arguments = "StopAll",
                                CreateNoWindow = true,
                                RedirectStandardOutput = false,
                                UseShellExecute = false
                            };
                            using (var stopAS = Process.Start(start))
                                stopAS?.WaitForExit();
                        }

                        var ssPath = Path.Combine(spPath, "StorageServer.exe");
                        if (File.Exists(ssPath))
                        {
                            var start = new ProcessStartInfo
                            {
                                FileName = ssPath,
                                Arguments = "StopAll",
                                CreateNoWindow = true,
                                RedirectStandardOutput = false,
                                UseShellExecute = false
                            };
                            using (var stopSS = Process.Start(start))
                                stopSS?.WaitForExit();
                        }

                        var info = new ProcessStartInfo
                            {FileName = vsPerfCmdPath, Arguments = "/ShutDown:5", CreateNoWindow = true, RedirectStandardOutput = false, UseShellExecute = false};
                        using (var proc = Process.Start(info))
                        {
                            if (proc != null)
                            {
                                proc.WaitForExit();
                                if (proc.ExitCode != 0)
                                    Global.LogOrShowMessage(
                                        Formatting.FormatWith("Could not shutdown VSPerfCmd.exe: {0}",
                                            proc.ExitCode), null, MessageBoxButton.OK,
                                        MessageBoxImage.Information, MessageBoxResult.OK, null);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Global.LogOrShowMessage(
                    "An exception occurred while trying to shutdown VSPerfCmd.exe: " + ex.Message,
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK, ex);
            }
        }

        private static int GetLatestFrameworkRelease()
        {
            try
            {
                using (RegistryKey ndpKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)
                    .OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full\\"))
                {
                    if (ndpKey != null && ndpKey.GetValue("Release") != null)
                        return (int) ndpKey.GetValue("Release");
                }
            }
            catch (Exception)
            {
            }

            return 0; //Assume no .Net is installed
        }

        /// <summary>
        /// Accepts the server certificate as the servers do (see ServerCertificateHelper)
        /// </summary>
        private static bool OnServerCertificateValidation(object sender, X509Certificate certificate, X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            return ServerCertificateHelper.OnServerCertificateValidation(sender, certificate, chain, sslPolicyErrors);
        }
    }
}
