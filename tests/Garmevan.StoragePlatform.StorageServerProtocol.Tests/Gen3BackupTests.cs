/*
 * Drives one Gen3 agent against a freshly started server. It backs up two files, then polls the
 * account service until the server's finalise task lists the backup date, and reads each file back
 * by its thumbprint. It then opens a restore session and fetches the large file's whole range
 * through the datachunk endpoint with the Session header, and checks that the session closes once
 * only. Last, it compares the backup as the admin and as the account itself see it over XML-RPC;
 * the account's own credentials are refused for the admin call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Garmevan.StoragePlatform.Common.Sys.Accounts;
using Renvinex.Utilities.Strings;
using Xunit;

namespace Garmevan.StoragePlatform.StorageServerProtocol.Tests
{
    /// <summary>An agent's Gen3 backup and restore over /api/client of the running server.</summary>
    public class Gen3BackupTests
    {
        [Fact]
        public void AgentsBackupIsFinalisedIntoTheAccountAndRestoresTheOriginalBytes()
        {
            using (var server = new RunningServer())
            {
                var agent = Gen3Agent.Create(server, "agent user key");
                // The large file uses a non-constant byte pattern and spans many reads, so a
                // reordered or truncated restore fails the byte comparison below.
                var files = new Dictionary<string, byte[]>
                {
                    { "small.txt", System.Text.Encoding.UTF8.GetBytes("a small file of the agent") },
                    { "large.bin", Enumerable.Range(0, 300000).Select(i => (byte)(i * 7 % 251)).ToArray() },
                };
                // One fixed value is used everywhere: it is looked for in the account's backup
                // dates and in both XML-RPC views.
                var date = new DateTime(2026, 12, 1, 10, 0, 0, DateTimeKind.Utc);
                agent.Backup(date, files);

                // The finalise task runs on the server's queue; then the backup is one of the account's.
                var accounts = new SSAccountServiceProxy("127.0.0.1", server.Port, "admin", RunningServer.AdminPassword, true);
                DateTime deadline = DateTime.UtcNow.AddMinutes(2);
                // Polls every 500 ms for up to two minutes; a timeout is not thrown here but shows
                // up as the failed Contains on the next line.
                while (!accounts.GetBackupDates(agent.AccountGuid).Contains(date) && DateTime.UtcNow < deadline)
                    Thread.Sleep(500);
                Assert.Contains(date, accounts.GetBackupDates(agent.AccountGuid));

                foreach (var file in files)
                {
                    // ThumbprintOf takes only the file's bytes, so each lookup is by content and
                    // not by name.
                    using (var restored = agent.Client().GetFileByThumbprint(Gen3Agent.ThumbprintOf(file.Value).Value, null))
                    {
                        var bytes = new MemoryStream();
                        restored.CopyTo(bytes);
                        Assert.Equal(file.Value, bytes.ToArray());
                    }
                }

                // A restore session's agent serves a whole file's data by its thumbprint.
                string session = agent.Client().CreateSession(null, TimeSpan.FromMinutes(30), Common.Enums.HttpSessionType.Restore).Session;
                // The HTTP client signs in as the account, and the Session header added next ties
                // the chunk request to the restore session.
                using (var http = server.Client(agent.AccountGuid, agent.UserKey))
                {
                    http.DefaultRequestHeaders.Add("Session", session);
                    byte[] large = files["large.bin"];
                    // start=0 and stop=Length cover the whole file, here stop=300000 for
                    // large.bin, so the response must equal every byte of it.
                    string chunk = "/api/client/datachunk/" + Gen3Agent.ThumbprintOf(large).Value.ToHex();
                    Assert.Equal(large, http.GetByteArrayAsync(chunk + "?start=0&stop=" + large.Length).Result);
                }
                // Its first close answers true, a second false.
                Assert.True(agent.Client().CloseSession(session));
                Assert.False(agent.Client().CloseSession(session));

                // The backup over XML-RPC: the admin's service.GetBackupDates, the account's own backupclient.* view.
                Assert.Equal(new[] { date }, new StorageServerXmlRpcClient(server.Port, "admin", RunningServer.AdminPassword).GetBackupDates(agent.AccountGuid));
                // Signed in as the account rather than the admin: GetDates, GetDirs and GetFiles
                // show its own backup, with both files under the single directory C:.
                var web = new StorageServerXmlRpcClient(server.Port, agent.AccountGuid, agent.UserKey);
                Assert.Equal(new[] { date }, web.GetDates());
                Assert.Equal(new[] { "C:" }, web.GetDirs(date));
                Assert.Equal(files.Keys.OrderBy(k => k), web.GetFiles(date, "C:").Select(f => f.name).OrderBy(n => n));
                // The account's credentials must not reach the admin's GetBackupDates; any
                // exception type counts as refused.
                Assert.ThrowsAny<Exception>(() => web.GetBackupDates(agent.AccountGuid));
            }
        }
    }
}
