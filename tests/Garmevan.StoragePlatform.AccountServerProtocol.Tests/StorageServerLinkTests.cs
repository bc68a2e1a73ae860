using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

using CookComputing.XmlRpc;

using Garmevan.StoragePlatform.AccountServer;
using Garmevan.StoragePlatform.AccountServer.DataAccess.Enums;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;

using Newtonsoft.Json.Linq;

using Xunit;

using HttpMethod = System.Net.Http.HttpMethod;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Tests
{
    /// <summary>
    /// The built StorageServer executable (005's output) run as a separate process, as the README runs it: configured by
    /// its -Configure switch in a temporary settings folder with the account server's admin password, given the
    /// certificate of scripts/storageserver-cert.sh (trusted for this user while it runs, as the servers' proxies check
    /// the chain), listening on a free loopback port.
    /// </summary>
    public sealed class StorageServerProcess : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "sp-link-ss-" + Guid.NewGuid().ToString("N"));
        private readonly X509Certificate2 certificate;
        private readonly Process process;

        public StorageServerProcess()
        {
            Port = TestSettings.FreePort();
            var settings = Path.Combine(root, "settings");
            Directory.CreateDirectory(Path.Combine(root, "logs"));
            Assert.Equal(0, Run("-Configure", "ADMINPASSWORD=" + TestSettings.AdminPassword, "DATAFOLDER=" + Path.Combine(root, "data"), "SSPUBLICIP=127.0.0.1", "SSPUBLICPORT=" + Port).WaitAndExitCode());

            using (var script = Process.Start(new ProcessStartInfo("bash") { ArgumentList = { Path.Combine(RepoRoot, "scripts", "storageserver-cert.sh"), settings }, RedirectStandardOutput = true, UseShellExecute = false }))
            {
                script.StandardOutput.ReadToEnd();
                script.WaitForExit();
                Assert.Equal(0, script.ExitCode);
            }
            certificate = X509CertificateLoader.LoadCertificate(X509CertificateLoader.LoadPkcs12FromFile(Path.Combine(settings, "Server.pfx"), string.Empty).Export(X509ContentType.Cert));
            using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(certificate);
            }

            process = Run();
            var deadline = DateTime.UtcNow.AddSeconds(60);
            using (var client = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (m, c, ch, e) => true }))
            {
                while (true)
                {
                    Assert.False(process.HasExited, "StorageServer ended at its start");
                    try
                    {
                        client.GetAsync("https://127.0.0.1:" + Port + "/sys/server/version").Wait();
                        break;
                    }
                    catch (Exception) when (DateTime.UtcNow < deadline)
                    {
                        Thread.Sleep(250);
                    }
                }
            }
        }

        public ushort Port { get; }

        public string IpPort => "127.0.0.1:" + Port;

        private static string RepoRoot
        {
            get
            {
                var dir = new DirectoryInfo(AppContext.BaseDirectory);
                while (!File.Exists(Path.Combine(dir.FullName, "StoragePlatform.sln")))
                {
                    dir = dir.Parent;
                }
                return dir.FullName;
            }
        }

        private Process Run(params string[] args)
        {
            var info = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = root };
            info.ArgumentList.Add(Path.Combine(RepoRoot, "005_StorageServerService", "bin", "Debug", "net10.0", "StorageServer.dll"));
            foreach (var arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            info.Environment["SettingsFolder"] = Path.Combine(root, "settings");
            info.Environment["LogsFolder"] = Path.Combine(root, "logs");
            var started = Process.Start(info);
            started.OutputDataReceived += (s, e) => { };
            started.ErrorDataReceived += (s, e) => { };
            started.BeginOutputReadLine();
            started.BeginErrorReadLine();
            return started;
        }

        public void Dispose()
        {
            if (!process.HasExited)
            {
                process.Kill(true);
                process.WaitForExit(30000);
            }
            process.Dispose();
            using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Remove(certificate);
            }
            try
            {
                Directory.Delete(root, true);
            }
            catch (IOException)
            {
            }
        }
    }

    internal static class ProcessExtensions
    {
        public static int WaitAndExitCode(this Process process)
        {
            Assert.True(process.WaitForExit(120000));
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    /// <summary>
    /// The account server (AccountServerHost, in this process) with a StorageServer running beside it on loopback: the
    /// account server registers it and passes requests on to it.
    /// </summary>
    [Collection(TestSettings.Collection)]
    public class StorageServerLinkTests : IClassFixture<StorageServerProcess>, IDisposable
    {
        private readonly AccountServerHost server;
        private readonly StorageServerProcess storageServer;
        private readonly RemoteCertificateValidationCallback savedValidation;

        public StorageServerLinkTests(AccountServerHost server, StorageServerProcess storageServer)
        {
            this.server = server;
            this.storageServer = storageServer;
            savedValidation = ServicePointManager.ServerCertificateValidationCallback;
            ServicePointManager.ServerCertificateValidationCallback = (sender, cert, chain, errors) =>
                cert?.GetCertHashString() == Globals.ServerCertificate?.Thumbprint || ServerCertificateHelper.OnServerCertificateValidation(sender, cert, chain, errors);
        }

        public void Dispose()
        {
            ServicePointManager.ServerCertificateValidationCallback = savedValidation;
        }

        private ConsoleClient Console() => new ConsoleClient("https://127.0.0.1:" + server.Port + "/RPC2", "admin", TestSettings.AdminPassword, ConsoleClient.CurrentConsole);

        private (HttpStatusCode Status, string Text) Send(HttpRequestMessage request)
        {
            var response = server.Client.SendAsync(request).Result;
            return (response.StatusCode, response.Content.ReadAsStringAsync().Result);
        }

        private JToken Send(HttpStatusCode expected, HttpMethod method, string path, object body = null)
        {
            var (status, text) = Send(server.AsAdmin(method, path, body == null ? null : JToken.FromObject(body).ToString()));
            Assert.True(expected == status, method + " " + path + ": " + status + " " + text);
            return text.Length == 0 ? null : JToken.Parse(text);
        }

        private static JToken Get(JToken item, string name) => ((JObject)item).GetValue(name, StringComparison.OrdinalIgnoreCase);

        /// <summary>The running storage server registered in a new pool (once per run); its id on the account server.</summary>
        private int Registered()
        {
            var listed = ((JArray)Send(HttpStatusCode.OK, HttpMethod.Get, "api/storage/Servers")).FirstOrDefault(s => (string)Get(s, "IP") == "127.0.0.1" && (int)Get(s, "Port") == storageServer.Port && !(bool)Get(s, "Deleted"));
            if (listed != null)
            {
                return (int)Get(listed, "Id");
            }

            var pool = (int)Get(Send(HttpStatusCode.Created, HttpMethod.Post, "api/storage/Pools", new { Name = "link pool " + Guid.NewGuid().ToString("N") }), "Id");
            Assert.Equal("OK", Console().MonitorServer(new XmlRpcStruct { { "type", (int)PresetServerType.StorageServer }, { "host", "127.0.0.1" }, { "port", (int)storageServer.Port }, { "storagePoolId", pool } }));
            return Registered();
        }

        [Fact]
        public void TheStorageServerIsRegisteredInItsPoolAndListed()
        {
            var id = Registered();

            var listed = Send(HttpStatusCode.OK, HttpMethod.Get, "api/storage/Servers/" + id);
            Assert.Equal((int)PresetServerType.StorageServer, (int)Get(listed, "ServerTypeId"));
            Assert.Contains(Console().GetStorageServers(), s => s.ip == "127.0.0.1" && s.port == storageServer.Port);
            Assert.Equal("Server is already monitored by the account server", Console().MonitorServer(new XmlRpcStruct { { "type", (int)PresetServerType.StorageServer }, { "host", "127.0.0.1" }, { "port", (int)storageServer.Port } }));
        }

        [Fact]
        public void AnAdminRequestNamingTheStorageServerIsAnsweredByIt()
        {
            Registered();
            var request = server.AsAdmin(HttpMethod.Get, "sys/server/version");
            request.Headers.Add("Host-SS", storageServer.IpPort);
            var (status, text) = Send(request);
            Assert.True(status == HttpStatusCode.OK, status + " " + text);
        }
    
        [Fact]
        public void Explore()
        {
            var log = new StringBuilder();
            void Dump(string label, HttpRequestMessage r)
            {
                var resp = server.Client.SendAsync(r).Result;
                log.AppendLine("== " + label + ": " + (int)resp.StatusCode + " " + resp.ReasonPhrase + " loc=" + resp.Headers.Location + " :: " + resp.Content.ReadAsStringAsync().Result.Replace("\n"," ").Substring(0, Math.Min(400, resp.Content.ReadAsStringAsync().Result.Length)));
            }
            HttpRequestMessage Req(HttpMethod m, string path, string body = null, params (string, string)[] headers)
            {
                var r = server.AsAdmin(m, path, body);
                foreach (var (n, v) in headers) r.Headers.TryAddWithoutValidation(n, v);
                return r;
            }
            ASProxyFactory.RegisterProxyFactory();
            var id = Registered();
            var name = "link" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var pool = (int)Get(Send(HttpStatusCode.OK, HttpMethod.Get, "api/storage/Servers/" + id), "StoragePoolId");
            Dump("group server", Req(HttpMethod.Post, "api/Groups", JToken.FromObject(new { Name = name, GroupType = (int)GroupType.Group, BackupServerId = id }).ToString()));
            Dump("group pool", Req(HttpMethod.Post, "api/Groups", JToken.FromObject(new { Name = name + "p", GroupType = (int)GroupType.Group, StoragePoolId = pool }).ToString()));
            Dump("group both", Req(HttpMethod.Post, "api/Groups", JToken.FromObject(new { Name = name + "q", GroupType = (int)GroupType.Group, StoragePoolId = pool, BackupServerId = id }).ToString()));
            Dump("rpc group", Req(HttpMethod.Get, "api/storage/Servers"));
            var ua = ("User-Agent", "BackupClient/20.0 (ProtocolVer=70; Generation=3)");
            var acc = ("Accept", "application/json");
            Dump("account empty", Req(HttpMethod.Post, "api/account", "{}", ua, acc));
            Dump("account create p", Req(HttpMethod.Post, "api/account", JToken.FromObject(new { GroupName = name + "p", GroupKey = TestSettings.AdminPassword, AccountName = "acc", Password = "pw1", EncryptionKey = "key1" }).ToString(), ua, acc));
            Dump("account create", Req(HttpMethod.Post, "api/account", JToken.FromObject(new { GroupName = name, GroupKey = TestSettings.AdminPassword, AccountName = "acc", Password = "pw1", EncryptionKey = "key1" }).ToString(), ua, acc));
            Dump("account get", Req(HttpMethod.Get, "api/account?group=" + name + "&account=acc&key=key1&password=pw1", null, ua));
            foreach (var path in new[] { "api/client/account", "api/client/account/servers", "api/client/files" })
            {
                var client = new HttpRequestMessage(HttpMethod.Get, path);
                client.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(name + "\\acc:key1")));
                client.Headers.TryAddWithoutValidation(ua.Item1, ua.Item2);
                client.Headers.TryAddWithoutValidation(acc.Item1, acc.Item2);
                Dump(path, client);
            }
            var hc = Req(HttpMethod.Get, "sys/server/version");
            Dump("sys/accounts commstest", Req(HttpMethod.Get, "sys/accounts/commstest"));
            Dump("activity commstest", Req(HttpMethod.Get, "api/activity/commstest"));
            Dump("activity", Req(HttpMethod.Get, "api/activity?server=" + storageServer.IpPort));
            Dump("system storageservers", Req(HttpMethod.Get, "api/system/storageservers"));
            var post = Req(HttpMethod.Post, "api/data/erasures", null, ua);
            post.Content = new StringContent("{\"reason\":\"r\",\"notes\":\"n\"}");
            post.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            Dump("data erasure post", post);
            var post2 = Req(HttpMethod.Post, "api/data/erasures", null, ua);
            post2.Content = new StringContent("{\"reason\":\"r\"}");
            post2.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            Dump("data erasure post bad", post2);
            Dump("data erasures", Req(HttpMethod.Get, "api/data/erasures", null, ua));
            File.WriteAllText("/tmp/slt-explore.txt", log.ToString());
        }
    }
}
