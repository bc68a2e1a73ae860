/*
 * Starts real servers to check -Configure and the listener it sets up: the admin's versions and
 * the refusal of a wrong password, a second -Configure that changes port and password for the next
 * start, the checks on an upload-snapshot session, and a start stopped by an empty data folder.
 * Parallel runs are turned off for the whole assembly, so the tests run one after another: each
 * starts server processes and shares the process-wide client settings folder and the static
 * certificate state.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using Garmevan.StoragePlatform.Common.StorageServerProtocol.Sys.Server;
using Garmevan.StoragePlatform.StorageServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Garmevan.StoragePlatform.StorageServerProtocol.Tests
{
    /// <summary>The executable's start: -Configure, the listener it opens and the admin's password.</summary>
    public class ServerStartTests
    {
        [Fact]
        public void ConfiguredServerAnswersItsVersionsToTheAdminOnly()
        {
            RunningServer.UseClientSettings();
            using (var server = new RunningServer())
            {
                var proxy = new StorageServerServiceProxy("127.0.0.1", server.Port, "admin", RunningServer.AdminPassword, true);
                Assert.NotNull(proxy.GetServerVersion());
                string versions = proxy.GetSupportedVersions();
                Assert.Contains("ClientProtocolGen3=", versions);
                Assert.Contains("BackupLayout=", versions);

                using (var wrong = server.Client("admin", "not the password"))
                {
                    // The same user with another password gets 401 from the HTTP endpoint.
                    Assert.Equal(HttpStatusCode.Unauthorized, wrong.GetAsync("/sys/server/supportedversions").Result.StatusCode);
                }

                // -Configure again: the next start reads the new port and password.
                server.Stop();
                // A new free port shows that the next start reads the port -Configure wrote, not
                // the old one.
                int newPort = RunningServer.FreePort();
                var configure = server.Run("-Configure", "ADMINPASSWORD=second-secret", "SSPUBLICPORT=" + newPort);
                Assert.Equal(0, configure.ExitCode);
                // An exit code of 0 alone is not taken as success: the output must also hold no
                // "<<Failed>>" marker.
                Assert.DoesNotContain("<<Failed>>", configure.Output);
                // Start's probe and Client both use Port, so it must hold the new port before
                // Start.
                server.Port = newPort;
                server.Start();
                using (var old = server.Client())
                using (var admin = server.Client("admin", "second-secret"))
                {
                    // Client() still sends the first password, which the second -Configure
                    // replaced.
                    Assert.Equal(HttpStatusCode.Unauthorized, old.GetAsync("/sys/server/supportedversions").Result.StatusCode);
                    Assert.Equal(HttpStatusCode.OK, admin.GetAsync("/sys/server/supportedversions").Result.StatusCode);
                }
            }
        }

        [Fact]
        public void SnapshotSessionIsRefusedForADateAheadOrAnAccountWithoutItsGroup()
        {
            using (var server = new RunningServer())
            using (var admin = server.Client())
            {
                // Builds the upload-snapshot session request; the date goes as yyyyMMddHHmmss, so
                // noon of a day is its eight date digits followed by 120000.
                HttpResponseMessage Session(string account, DateTime date) => admin.PostAsync("/sys/server/session?type=uploadsnapshot&account=" + Uri.EscapeDataString(account)
                    + "&fileSize=1000&snapshotDate=" + date.ToString("yyyyMMddHHmmss"), null).Result;

                // The message may come in the reason phrase or in the body, so the assert searches
                // both.
                var ahead = Session(Guid.NewGuid().ToString(), DateTime.UtcNow.AddDays(2));
                Assert.Equal(HttpStatusCode.BadRequest, ahead.StatusCode);
                Assert.Contains("minutes into the future", ahead.ReasonPhrase + ahead.Content.ReadAsStringAsync().Result);
                // A day back is not ahead, so per the test's name this 400 comes from the account
                // "name", which has no group.
                Assert.Equal(HttpStatusCode.BadRequest, Session("name", DateTime.UtcNow.AddDays(-1)).StatusCode);
            }
        }

        [Fact]
        public void EmptyDataFolderStopsTheNextStartAtTheVolumeCheck()
        {
            using (var server = new RunningServer())
            {
                server.Stop();
                // DATAFOLDER with no value sets an empty data folder for the next start.
                Assert.Equal(0, server.Run("-Configure", "DATAFOLDER").ExitCode);

                var start = server.Run();
                Assert.NotEqual(0, start.ExitCode);
                // Every log file in the root's logs folder is read and joined, since the message
                // may be in any of them.
                string logs = string.Concat(Directory.GetFiles(server.LogsFolder).Select(File.ReadAllText));
                Assert.Contains("Check the StorageVolumes element in the settings xml file has a valid path", logs);
            }
        }
    }
}
