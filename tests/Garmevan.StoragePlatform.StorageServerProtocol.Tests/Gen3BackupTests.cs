using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Garmevan.StoragePlatform.Common.Sys.Accounts;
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
                var files = new Dictionary<string, byte[]>
                {
                    { "small.txt", System.Text.Encoding.UTF8.GetBytes("a small file of the agent") },
                    { "large.bin", Enumerable.Range(0, 300000).Select(i => (byte)(i * 7 % 251)).ToArray() },
                };
                var date = new DateTime(2026, 12, 1, 10, 0, 0, DateTimeKind.Utc);
                agent.Backup(date, files);

                // The finalise task runs on the server's queue; then the backup is one of the account's.
                var accounts = new SSAccountServiceProxy("127.0.0.1", server.Port, "admin", RunningServer.AdminPassword, true);
                DateTime deadline = DateTime.UtcNow.AddMinutes(2);
                while (!accounts.GetBackupDates(agent.AccountGuid).Contains(date) && DateTime.UtcNow < deadline)
                    Thread.Sleep(500);
                Assert.Contains(date, accounts.GetBackupDates(agent.AccountGuid));

                foreach (var file in files)
                {
                    using (var restored = agent.Client().GetFileByThumbprint(Gen3Agent.ThumbprintOf(file.Value).Value, null))
                    {
                        var bytes = new MemoryStream();
                        restored.CopyTo(bytes);
                        Assert.Equal(file.Value, bytes.ToArray());
                    }
                }

                // The backup over XML-RPC: the admin's service.GetBackupDates.
                Assert.Equal(new[] { date }, new StorageServerXmlRpcClient(server.Port, "admin", RunningServer.AdminPassword).GetBackupDates(agent.AccountGuid));
            }
        }
    }
}
