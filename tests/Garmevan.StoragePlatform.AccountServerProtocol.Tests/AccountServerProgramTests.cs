/*
 * Runs the account server's command-line entry point in this process and checks what each switch
 * leaves behind: the exit code, the console text, the saved settings, database rows and files.
 * Every test goes through Run, which swaps Console.Out for a StringWriter around Main and restores
 * it afterwards, so each call's output is captured on its own. TestSettings.Use comes before Main
 * so that settings are written to and read from the test folder. Tests that need a configured
 * server run -Configure first and then call Main with no switches, expecting it to stop at the
 * missing activation key. FirstStart and Container are inherited from DatabaseTestBase and are
 * used to reach the database.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Sockets;

using Garmevan.StoragePlatform.AccountServer;
using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.AccountServer.Tests;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Events;

using Microsoft.Extensions.DependencyInjection;

using Renvinex.Utilities.Settings;
using Renvinex.Utilities.Streams;

using Xunit;

using Program = Garmevan.StoragePlatform.AccountServerService.AccountServerService;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Tests
{
    /// <summary>
    /// The AccountServer program as a user runs it: AccountServerService.Main with its switches, in this process, so that
    /// it reads the test databases of App.config; its settings live in a folder of their own (TestSettings).
    /// </summary>
    [Collection(TestSettings.Collection)]
    public class AccountServerProgramTests : DatabaseTestBase
    {
        /// <summary>Runs Main and returns its exit code and what it wrote to the console.</summary>
        private static (int ExitCode, string Output) Run(params string[] args)
        {
            var output = new StringWriter();
            // The previous writer is kept so the finally block can put it back even when Main
            // throws; otherwise later tests and the runner would keep writing into a discarded
            // StringWriter.
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                // The tuple is built only after Main returns, so ToString sees everything Main
                // wrote.
                return (Program.Main(args), output.ToString());
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        [Fact]
        public void ConfigureWritesTheSettingsAndKeepsTheOldPortForAnInvalidOne()
        {
            // Points the settings at the test folder before Main runs, so SettingsManager.Load
            // below reads back from the same place that -Configure wrote to.
            TestSettings.Use();
            var port = TestSettings.FreePort();

            // -Configure takes KEY=VALUE tokens, and all three settings are set in one call.
            var (exitCode, output) = Run("-Configure", "ADMINPASSWORD=" + TestSettings.AdminPassword, "ASPUBLICPORT=" + port, "ASPUBLICIP=127.0.0.1");
            Assert.Equal(0, exitCode);
            // The OK marker is the only sign in the output that the values were accepted.
            Assert.Contains("...<<OK>>", output);
            var saved = SettingsManager.Load(new ASSettings());
            Assert.Equal(port, saved.PublicPort);
            Assert.Equal(new[] { "127.0.0.1" }, saved.PublicIp);
            Assert.Equal(TestSettings.AdminPassword, saved.AdminPass);

            // A port that is no number is refused and the saved one stays.
            (exitCode, output) = Run("-Configure", "ASPUBLICPORT=none");
            // A refused value shows only in the output; the exit code stays 0.
            Assert.Equal(0, exitCode);
            Assert.Contains("...<<Failed>>", output);
            Assert.Equal(port, SettingsManager.Load(new ASSettings()).PublicPort);
        }

        [Fact]
        public void WithoutAnActivationKeyTheServerRefusesToOpenItsListeners()
        {
            // FirstStart runs before the settings are switched, so the database is ready for the
            // start below.
            FirstStart();
            TestSettings.Use();
            var port = TestSettings.FreePort();
            Assert.Equal(0, Run("-Configure", "ADMINPASSWORD=" + TestSettings.AdminPassword, "ASPUBLICPORT=" + port, "ASPUBLICIP=127.0.0.1").ExitCode);

            // With no switches Main starts the server, and the activation key is checked before
            // any listener opens.
            var (exitCode, output) = Run();

            // The exit code is the StartupError value itself, so it can be mapped back to the
            // enum.
            Assert.Equal((int)StartupError.KeyNotSet, exitCode);
            Assert.Contains(StartupError.KeyNotSet.ToString(), output);
            // Connecting to the configured port fails, which shows that nothing is listening on
            // it.
            Assert.Throws<SocketException>(() => new TcpClient().Connect("127.0.0.1", port));
        }

        [Fact]
        public void TheWizardsStorageServerToAddIsTakenIntoTheServersOnTheNextStartOnce()
        {
            FirstStart();
            TestSettings.Use();
            var guid = Guid.NewGuid().ToString();
            var ssPort = TestSettings.FreePort();

            // The tokens of the setup wizard's line (ConfigureArguments.GetASArguments) for an account server and a
            // storage server installed together, with the connection strings the wizard wrote to the configuration.
            var (exitCode, output) = Run(
                "CONNECTIONSTRING=" + ConfigurationManager.ConnectionStrings["BackupServer"].ConnectionString,
                "CONNECTIONSTRINGREPORTS=" + ConfigurationManager.ConnectionStrings["ReportServer"].ConnectionString,
                "-ServiceName=AS_Service", "-settings.BindLocal=true", "-settings.IsSlave=False", "-Configure",
                "ADMINPASSWORD=" + TestSettings.AdminPassword, "KEY=", "ALLOWSTATS=1", "ASPUBLICIP=127.0.0.1",
                "ASPUBLICPORT=" + TestSettings.FreePort(), "settings.StorageServerToAdd=" + guid + "@127.0.0.1:" + ssPort);
            // The line mixes connection strings, service and settings switches with the -Configure
            // tokens, and no part of it may report a failure.
            Assert.Equal(0, exitCode);
            Assert.DoesNotContain("<<Failed>>", output);

            // Each start stops at the missing activation key, after the manager's start.
            Assert.Equal((int)StartupError.KeyNotSet, Run().ExitCode);
            // A second start must not add the same server again; the Assert.Single below would
            // fail on a duplicate row.
            Assert.Equal((int)StartupError.KeyNotSet, Run().ExitCode);

            // Once the pending entry has been taken in, it is cleared from the saved settings.
            Assert.Null(SettingsManager.Load(new ASSettings()).StorageServerToAdd);
            using (var container = Container())
            using (var scope = container.CreateScope())
            {
                // Exactly one row may carry the GUID after two starts.
                var server = Assert.Single(scope.ServiceProvider.GetRequiredService<StoragePlatformEntities>().BackupServer.Where(s => s.ServerGuid == guid).ToList());
                // IP, port, type and deleted flag are compared as one tuple, so a mismatch shows
                // all four values at once.
                Assert.Equal(("127.0.0.1", (int)ssPort, (int)PresetServerType.StorageServer, false), (server.IP, server.Port, server.ServerTypeId, server.Deleted));
            }
        }

        [Fact]
        public void RecoveringFromAStorageServerIsRefusedWithoutKeyAndPassword()
        {
            TestSettings.Use();

            // No activation key or admin password is set in the test settings before this switch.
            var (exitCode, output) = Run("-RecoverFromStorageServer=127.0.0.1:1");

            // The refusal shows only in the message; the exit code stays 0.
            Assert.Equal(0, exitCode);
            Assert.Contains("Recovering an AccountServer requires a valid Admin password and Activation Key", output);
        }

        [Fact]
        public void ManualActivationWritesTheRequestFile()
        {
            TestSettings.Use();
            // The request file is expected in the settings folder, and Main prints its full path.
            var file = Path.Combine(SettingsManager.SettingsFolder, "ManualActivationRequest.txt");

            var (exitCode, output) = Run("-ManualActivation=1");

            Assert.Equal(0, exitCode);
            Assert.Contains(file, output);
            // The file must begin with the PEM header of a certificate signing request.
            Assert.StartsWith("-----BEGIN CERTIFICATE REQUEST-----", File.ReadAllText(file));
        }

        [Fact]
        public void Events2CsvListsTheQueuedEventsAndSkipsAnUnreadableFile()
        {
            TestSettings.Use();
            // A fresh queue folder for each run keeps event files from other runs out of the
            // listing.
            var queue = Path.Combine(SettingsManager.SettingsFolder, "events-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(queue);
            var account = Guid.NewGuid().ToString();
            // Queue file names are a number, a dot and the full event type name. The second file
            // has the same form but holds text that cannot be read as an event.
            using (var stream = File.Create(Path.Combine(queue, "1.Garmevan.StoragePlatform.Common.Events.BackupEventArgs")))
            {
                // The event is written through its base type, BaseEventArgs.
                stream.Serialize<BaseEventArgs>(new BackupEventArgs { AccountGuid = account, ServerGuid = "server-1" });
            }
            File.WriteAllText(Path.Combine(queue, "2.Garmevan.StoragePlatform.Common.Events.BackupEventArgs"), "not an event");

            var (exitCode, output) = Run("-Events2CSV=1", "-EventQueue=" + queue);

            Assert.Equal(0, exitCode);
            // Trim drops the final newline, so the split yields the header plus one row for each
            // readable event. The unreadable file adds no row, which gives two lines.
            var lines = output.Trim().Split('\n');
            // TrimEnd removes the carriage return that Windows line endings leave after the split
            // on '\n'.
            Assert.Equal("ServerGuid,Event,LogDateTime,Account", lines[0].TrimEnd('\r'));
            Assert.Equal(2, lines.Length);
            Assert.StartsWith("\"server-1\",\"BackupEventArgs\",", lines[1]);
            Assert.EndsWith(",\"" + account + "\"", lines[1].TrimEnd('\r'));
        }

        [Fact]
        public void RemoveSettingsFoldersAnswersThatItFindsServicesOnWindowsOnly()
        {
            TestSettings.Use();
            // The configure log sits in the parent of the settings folder; if it is still there
            // afterwards, nothing was deleted.
            var root = Path.GetDirectoryName(SettingsManager.SettingsFolder);
            File.WriteAllText(Path.Combine(root, "configurelog.txt"), "log");

            var (exitCode, output) = Run("-RemoveSettingsFolders=1");

            // The instances are found through the Windows service manager, before anything is deleted.
            Assert.Equal(0, exitCode);
            // The message about Windows services is printed before any deletion takes place.
            Assert.Contains("Windows services", output);
            Assert.True(File.Exists(Path.Combine(root, "configurelog.txt")));
        }

        [Fact]
        public void RemoveDbAndResetDbDoNothingInTheMariaDbMode()
        {
            TestSettings.Use();

            // The drop is written for SQL Server; in the MySQL mode it does nothing, although its connection strings
            // do not parse as SQL Server ones.
            foreach (var option in new[] { "-RemoveDb=1", "-ResetDb=1" })
            {
                // Each switch must print nothing and return 0.
                var (exitCode, output) = Run(option);
                Assert.Equal(0, exitCode);
                Assert.Equal(string.Empty, output.Trim());
            }
        }
    }
}
