using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using CookComputing.XmlRpc;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Sys.Accounts;
using Garmevan.StoragePlatform.StorageServer.Tests;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Renvinex.Utilities.Strings;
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

        /// <summary>Posts the task to the server's api/task/Queue and waits for its end; returns its status.</summary>
        private static int RunTask(RunningServer server, string type, Dictionary<string, string> parameters)
        {
            using (var client = server.Client())
            {
                string body = JsonConvert.SerializeObject(new { TaskType = type, Parameters = parameters });
                var created = client.PostAsync("/api/task/Queue", new StringContent(body, Encoding.UTF8, "application/json")).Result;
                string taskId = (string)JToken.Parse(created.Content.ReadAsStringAsync().Result)["taskId"];
                DateTime deadline = DateTime.UtcNow.AddMinutes(2);
                int status;
                while ((status = (int)JToken.Parse(client.GetAsync("/api/task/Queue/" + taskId).Result.Content.ReadAsStringAsync().Result)["status"]) <= (int)Common.Enums.TaskStatus.Running &&
                       DateTime.UtcNow < deadline)
                    Thread.Sleep(500);
                return status;
            }
        }

        private static JArray Tasks(HttpClient client, bool includeCompleted) =>
            JArray.Parse(client.GetAsync("/api/task/Queue?includeCompleted=" + includeCompleted).Result.Content.ReadAsStringAsync().Result);

        private static int CompletedMirrors(HttpClient client) =>
            Tasks(client, true).Count(t => (int)t["taskType"] == (int)Common.Enums.StorageServerTasks.Mirror && (int)t["status"] == (int)Common.Enums.TaskStatus.Completed);

        /// <summary>
        /// Starts a mirror, waits until the server has completed one more mirror task than before (the scheduled mirror of
        /// the server's first minute counts too) and the mirror server has no task left.
        /// </summary>
        private static void Mirror(RunningServer server, RunningServer mirror)
        {
            DateTime deadline = DateTime.UtcNow.AddMinutes(3);
            using (var client = server.Client())
            using (var mirrorClient = mirror.Client())
            {
                int completedRuns = CompletedMirrors(client) + 1;
                Assert.Equal("OK", new MirrorClient(server.Port).StartMirror());
                while (CompletedMirrors(client) < completedRuns && DateTime.UtcNow < deadline)
                    Thread.Sleep(500);
                while (Tasks(mirrorClient, false).Count > 0 && DateTime.UtcNow < deadline)
                    Thread.Sleep(500);
            }
        }

        /// <summary>The server's newest queued mirror event (its data sync's, when it queued one): is the account up to date?</summary>
        private static bool LastMirrorEventIsUpToDate(RunningServer server) =>
            File.ReadAllText(Directory.GetFiles(Path.Combine(server.SettingsFolder, "EventQueue"), "*.MirrorEventArgs").Max()).Contains("<UpToDate>true</UpToDate>");

        [Fact]
        public void StartedMirrorSendsTheAccountsBackupToTheMirrorServer()
        {
            using (var mirror = new RunningServer(("MirrorAllowAdminAccount", "True")))
            using (var server = new RunningServer(("MirroringEnabled", "True"), ("MirrorIP", "127.0.0.1"), ("MirrorPort", mirror.Port.ToString()), ("MirrorUser", "admin"), ("IntraPlatformSslOnly", "True")))
            {
                var agent = Gen3Agent.Create(server, "mirrored key");
                byte[] content = Enumerable.Range(0, 50000).Select(i => (byte)(i % 199)).ToArray();
                var date = new DateTime(2026, 12, 2, 9, 30, 0, DateTimeKind.Utc);
                agent.Backup(date, new Dictionary<string, byte[]> { { "mirrored.bin", content } });
                var source = new SSAccountServiceProxy("127.0.0.1", server.Port, "admin", RunningServer.AdminPassword, true);
                DateTime deadline = DateTime.UtcNow.AddMinutes(2);
                while (!source.GetBackupDates(agent.AccountGuid).Contains(date) && DateTime.UtcNow < deadline)
                    Thread.Sleep(500);

                Mirror(server, mirror);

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

                // After a second backup, one more mirror run syncs its index and then its data files.
                var files = new Dictionary<string, byte[]>
                {
                    { "mirrored.bin", content },
                    { "second.txt", Encoding.UTF8.GetBytes("a file of the second backup") },
                    { "second.bin", Enumerable.Range(0, 70000).Select(i => (byte)(i * 13 % 241)).ToArray() },
                };
                var secondDate = date.AddDays(1);
                agent.Backup(secondDate, files);
                deadline = DateTime.UtcNow.AddMinutes(2);
                while (!source.GetBackupDates(agent.AccountGuid).Contains(secondDate) && DateTime.UtcNow < deadline)
                    Thread.Sleep(500);
                Mirror(server, mirror);
                // The data sync that sent the new files asks once more, and the mirror's answer of no required files ends it up to date.
                Assert.True(LastMirrorEventIsUpToDate(server));

                Assert.Equal(new[] { date, secondDate }, target.GetBackupDates(agent.AccountGuid));
                string restoreFolder = Path.Combine(mirror.Root, "restore");
                Assert.Equal((int)Common.Enums.TaskStatus.Completed, RunTask(mirror, "Restore", new Dictionary<string, string>
                    { { "AccountGuid", agent.AccountGuid }, { "Key", agent.UserKey }, { "Path", "*" }, { "Target", restoreFolder } }));
                foreach (var file in files)
                    Assert.Equal(file.Value, File.ReadAllBytes(Directory.GetFiles(restoreFolder, file.Key, SearchOption.AllDirectories)[0]));
            }
        }

        [Fact]
        public void LaterMirrorsSyncANewGeneration1BackupThatTheMirrorRestores()
        {
            // The mirror serves TLS alone on its port, so the server sends all it mirrors over TLS.
            using (var mirror = new RunningServer(("MirrorAllowAdminAccount", "True")))
            using (var server = new RunningServer(("MirroringEnabled", "True"), ("MirrorIP", "127.0.0.1"), ("MirrorPort", mirror.Port.ToString()), ("MirrorUser", "admin"), ("IntraPlatformSslOnly", "True")))
            {
                // The first mirror copies the whole account; the next ones sync the new Gen1 index, then its data files.
                var account = Gen3Agent.Create(server, "gen1 mirrored key", 1);
                var files = new Dictionary<string, byte[]> { { "first.bin", Enumerable.Range(0, 30000).Select(i => (byte)(i % 251)).ToArray() } };
                var dates = new[] { new DateTime(2026, 12, 3, 8, 15, 0, DateTimeKind.Utc), new DateTime(2026, 12, 4, 8, 15, 0, DateTimeKind.Utc) };
                for (int run = 1; run <= 2; run++)
                {
                    string snapshots = Path.Combine(server.Root, "snapshots" + run);
                    Gen1Snapshot.Write(Path.Combine(snapshots, dates[run - 1].ToFileName()), account.UserKey, files);
                    Assert.Equal((int)Common.Enums.TaskStatus.Completed, RunTask(server, "BackupSnapshotImport", new Dictionary<string, string>
                        { { "AccountGuid", account.AccountGuid }, { "SnapshotDir", snapshots }, { "DataKey", account.DataKey.ToHex() } }));
                    Mirror(server, mirror);
                    files["second.txt"] = Encoding.UTF8.GetBytes("a file of the second backup");
                }
                Mirror(server, mirror);

                // No answer of the mirror (a 423 while it imports the new index, a list of required files) is left unread on a connection.
                Assert.DoesNotContain("Incorrect HTTP response", string.Concat(Directory.GetFiles(server.LogsFolder, "StorageServerLog-*.log").Select(File.ReadAllText)));
                // The last run, with nothing new, ends up to date.
                Assert.True(LastMirrorEventIsUpToDate(server));

                var target = new SSAccountServiceProxy("127.0.0.1", mirror.Port, "admin", RunningServer.AdminPassword, true);
                Assert.Equal(dates, target.GetBackupDates(account.AccountGuid));
                string restored = Path.Combine(mirror.Root, "restore");
                Assert.Equal((int)Common.Enums.TaskStatus.Completed, RunTask(mirror, "Restore", new Dictionary<string, string>
                    { { "AccountGuid", account.AccountGuid }, { "Key", account.UserKey }, { "Path", "*" }, { "Target", restored } }));
                foreach (var file in files)
                    Assert.Equal(file.Value, File.ReadAllBytes(Directory.GetFiles(restored, file.Key, SearchOption.AllDirectories)[0]));
            }
        }
    }
}
