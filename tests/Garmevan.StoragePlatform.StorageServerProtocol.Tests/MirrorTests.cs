using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CookComputing.XmlRpc;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Sys.Accounts;
using Xunit;

namespace Garmevan.StoragePlatform.StorageServerProtocol.Tests
{
    /// <summary>Mirroring: a server sends its accounts to the mirror server its settings name, on another loopback port.</summary>
    public class MirrorTests
    {
        private sealed class MirrorClient : SPXmlRpcClient
        {
            public MirrorClient(int port) : base("https://127.0.0.1:" + port + "/RPC2", "admin", RunningServer.AdminPassword)
            {
            }

            [XmlRpcMethod("service.StartMirror")]
            public string StartMirror() => (string)Invoke("StartMirror");
        }

        [Fact]
        public void StartedMirrorSendsTheAccountsBackupToTheMirrorServer()
        {
            using (var mirror = new RunningServer(("MirrorAllowAdminAccount", "True")))
            using (var server = new RunningServer(("MirroringEnabled", "True"), ("MirrorIP", "127.0.0.1"), ("MirrorPort", mirror.Port.ToString()), ("MirrorUser", "admin")))
            {
                var agent = Gen3Agent.Create(server, "mirrored key");
                byte[] content = Enumerable.Range(0, 50000).Select(i => (byte)(i % 199)).ToArray();
                var date = new DateTime(2026, 12, 2, 9, 30, 0, DateTimeKind.Utc);
                agent.Backup(date, new Dictionary<string, byte[]> { { "mirrored.bin", content } });
                var source = new SSAccountServiceProxy("127.0.0.1", server.Port, "admin", RunningServer.AdminPassword, true);
                DateTime deadline = DateTime.UtcNow.AddMinutes(2);
                while (!source.GetBackupDates(agent.AccountGuid).Contains(date) && DateTime.UtcNow < deadline)
                    Thread.Sleep(500);

                Assert.Equal("OK", new MirrorClient(server.Port).StartMirror());

                var target = new SSAccountServiceProxy("127.0.0.1", mirror.Port, "admin", RunningServer.AdminPassword, true);
                deadline = DateTime.UtcNow.AddMinutes(3);
                List<DateTime> mirrored = new List<DateTime>();
                while (DateTime.UtcNow < deadline)
                {
                    try
                    {
                        mirrored = target.GetBackupDates(agent.AccountGuid);
                    }
                    catch (Exception)
                    {
                    }
                    if (mirrored.Contains(date))
                        break;
                    Thread.Sleep(1000);
                }
                Assert.Contains(date, mirrored);

                // The mirror serves the account's data to its agent.
                using (var restored = new Api.client.SSClientApiServiceProxy("127.0.0.1", mirror.Port, agent.AccountGuid, agent.UserKey, true).GetFileByThumbprint(Gen3Agent.ThumbprintOf(content).Value, null))
                {
                    var bytes = new MemoryStream();
                    restored.CopyTo(bytes);
                    Assert.Equal(content, bytes.ToArray());
                }
            }
        }
    }
}
