/*
 * Integration tests that run the account server in this process beside a real StorageServer
 * process on loopback, and check how requests, accounts, sessions, data erasures and database
 * backups pass between the two. StorageServerProcess is an xUnit class fixture. It configures the
 * storage server in a temporary folder, makes and trusts its certificate, starts it and polls it
 * until it answers; its Dispose undoes each of these steps. Most tests first call Registered,
 * which finds the storage server in the account server's listing or registers it in a new pool, so
 * later calls reuse the first registration. Requests go through the Request and Send helpers,
 * which add the host's admin request setup, follow no redirect and accept any server certificate.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

using CookComputing.XmlRpc;

using Garmevan.StoragePlatform.AccountServer;
using Garmevan.StoragePlatform.AccountServer.DataAccess.Enums;
using Garmevan.StoragePlatform.AccountServer.Enums;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.DataTransferObjects.DataErasure;
using Garmevan.StoragePlatform.Common.Enums;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Xunit;

using HttpMethod = System.Net.Http.HttpMethod;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Tests
{
    /// <summary>
    /// The built StorageServer executable (the StorageServer project's output) run as a separate process, as the README runs it: configured by
    /// its -Configure switch in a temporary settings folder with the account server's admin password, given the
    /// certificate of scripts/storageserver-cert.sh (trusted for this user while it runs, as the servers' proxies check
    /// the chain), listening on a free loopback port.
    /// </summary>
    public sealed class StorageServerProcess : IDisposable
    {
        /// <summary>
        /// A fresh folder per fixture holds the storage server's settings, logs and data; Dispose
        /// deletes it.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "sp-link-ss-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Kept so that Dispose removes from the user's root store the same certificate the
        /// constructor added.
        /// </summary>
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
                // Standard output is read to the end before waiting, so a full pipe cannot stall
                // the script.
                script.StandardOutput.ReadToEnd();
                script.WaitForExit();
                Assert.Equal(0, script.ExitCode);
            }
            // Loads the PFX the script wrote and re-exports only its public certificate, so the
            // trust store receives no private key.
            certificate = X509CertificateLoader.LoadCertificate(X509CertificateLoader.LoadPkcs12FromFile(Path.Combine(settings, "Server.pfx"), string.Empty).Export(X509ContentType.Cert));
            // Trusting the certificate for the current user lets clients that use default chain
            // validation accept the storage server, such as the plain HttpClient in the redirect
            // test.
            using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(certificate);
            }

            // With no arguments, Run starts the server itself rather than its configuring step.
            process = Run();
            var deadline = DateTime.UtcNow.AddSeconds(60);
            // This polling client accepts any certificate, because it only needs to learn that the
            // port answers.
            using (var client = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (m, c, ch, e) => true }))
            {
                while (true)
                {
                    // The exit check comes before each attempt, so a server that crashes at start
                    // fails the fixture at once instead of after the deadline.
                    Assert.False(process.HasExited, "StorageServer ended at its start");
                    try
                    {
                        // Any HTTP answer, even an error status, ends the wait, because GetAsync
                        // throws only when no response arrives. A throw before the 60-second
                        // deadline retries after 250 ms. After the deadline the exception filter
                        // is false, so the exception escapes and the fixture fails.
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

        /// <summary>
        /// Climbs from the test binaries' folder through its parents to the first one that holds
        /// the solution file.
        /// </summary>
        internal static string RepoRoot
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

        /// <summary>
        /// Starts the built StorageServer.dll through dotnet, with the temporary folder as the
        /// working directory. The SettingsFolder and LogsFolder environment variables point the
        /// program at the fixture's folders.
        /// </summary>
        private Process Run(params string[] args)
        {
            var info = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = root };
            info.ArgumentList.Add(Path.Combine(RepoRoot, "StorageServer", "bin", "Debug", "net10.0", "StorageServer.dll"));
            foreach (var arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            info.Environment["SettingsFolder"] = Path.Combine(root, "settings");
            info.Environment["LogsFolder"] = Path.Combine(root, "logs");
            var started = Process.Start(info);
            // Empty handlers plus asynchronous reading keep both redirected pipes drained, so the
            // child never blocks on a full output buffer.
            started.OutputDataReceived += (s, e) => { };
            started.ErrorDataReceived += (s, e) => { };
            started.BeginOutputReadLine();
            started.BeginErrorReadLine();
            return started;
        }

        /// <summary>
        /// Kill(true) ends the whole process tree, waiting up to 30 s for it. If the folder cannot
        /// be deleted, the IOException is ignored and the folder is left behind.
        /// </summary>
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
            // The timed wait fails the test if the process runs past 120 s. The untimed wait that
            // follows also waits for the asynchronous output reading to finish before the exit
            // code is read.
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
        /// <summary>
        /// The certificate callback is shared by the whole process, so the constructor saves it and
        /// Dispose puts it back.
        /// </summary>
        private readonly RemoteCertificateValidationCallback savedValidation;

        public StorageServerLinkTests(AccountServerHost server, StorageServerProcess storageServer)
        {
            this.server = server;
            this.storageServer = storageServer;

            savedValidation = ServicePointManager.ServerCertificateValidationCallback;
            // Accepts the account server's own certificate by its hex SHA-1 hash
            // (GetCertHashString and Thumbprint give the same form) and hands every other
            // certificate to ServerCertificateHelper.
            ServicePointManager.ServerCertificateValidationCallback = (sender, cert, chain, errors) =>
                cert?.GetCertHashString() == Globals.ServerCertificate?.Thumbprint || ServerCertificateHelper.OnServerCertificateValidation(sender, cert, chain, errors);
        }

        public void Dispose()
        {
            ServicePointManager.ServerCertificateValidationCallback = savedValidation;
        }

        /// <summary>
        /// An XML-RPC console client on the account server's /RPC2 endpoint, logged in as admin.
        /// </summary>
        private ConsoleClient Console() => new ConsoleClient("https://127.0.0.1:" + server.Port + "/RPC2", "admin", TestSettings.AdminPassword, ConsoleClient.CurrentConsole);

        /// <summary>A backup client of the current generation and protocol, as its User-Agent names it.</summary>
        private const string BackupClientAgent = "BackupClient/20.0 (gen=3;protocol=70)";

        /// <summary>Sends the request as it is, following no redirect.</summary>
        private (HttpStatusCode Status, string Text, HttpResponseMessage Response) Send(HttpRequestMessage request)
        {
            // A new client for each call, with redirects off so tests can see 302 answers and
            // their Location, and cookies off so no state carries from one request to the next.
            // Blocking on Result keeps the tests synchronous, and the response itself is returned
            // for its headers and ReasonPhrase.
            using (var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, ServerCertificateCustomValidationCallback = (m, c, ch, e) => true }) { BaseAddress = server.Client.BaseAddress })
            {
                var response = client.SendAsync(request).Result;
                return (response.StatusCode, response.Content.ReadAsStringAsync().Result, response);
            }
        }

        private HttpRequestMessage Request(HttpMethod method, string path, string body = null, params (string Name, string Value)[] headers)
        {
            // Starts from the host's AsAdmin request, then adds a JSON body only when one is
            // given.
            var request = server.AsAdmin(method, path);
            if (body != null)
            {
                request.Content = new StringContent(body);
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            }
            foreach (var (name, value) in headers)
            {
                // Headers are added without validation, so values such as the backup client's
                // User-Agent go out exactly as given.
                request.Headers.TryAddWithoutValidation(name, value);
            }
            return request;
        }

        private JToken Send(HttpStatusCode expected, HttpMethod method, string path, object body = null)
        {
            // The body object is serialized through JToken. The assertion message carries the
            // method, path, status and response text, so a failure shows what the server said. An
            // empty response, such as a 204, gives null.
            var (status, text, _) = Send(Request(method, path, body == null ? null : JToken.FromObject(body).ToString()));
            Assert.True(expected == status, method + " " + path + ": " + status + " " + text);
            return text.Length == 0 ? null : JToken.Parse(text);
        }

        /// <summary>
        /// Case-insensitive lookup, so "Id" matches whatever casing the JSON uses.
        /// </summary>
        private static JToken Get(JToken item, string name) => ((JObject)item).GetValue(name, StringComparison.OrdinalIgnoreCase);

        /// <summary>The running storage server registered in a new pool (once per run); its id on the account server.</summary>
        private int Registered()
        {
            // Matches on address, the fixture's port and not Deleted, so a deleted registration
            // from an earlier run is not reused.
            var listed = ((JArray)Send(HttpStatusCode.OK, HttpMethod.Get, "api/storage/Servers")).FirstOrDefault(s => (string)Get(s, "IP") == "127.0.0.1" && (int)Get(s, "Port") == storageServer.Port && !(bool)Get(s, "Deleted"));
            if (listed != null)
            {
                return (int)Get(listed, "Id");
            }

            // A pool with a unique name, followed by console registration into it; MonitorServer
            // answers "OK" on success. The recursive call then returns the id from the listing.
            var pool = (int)Get(Send(HttpStatusCode.Created, HttpMethod.Post, "api/storage/Pools", new { Name = "link pool " + Guid.NewGuid().ToString("N") }), "Id");
            Assert.Equal("OK", Console().MonitorServer(new XmlRpcStruct { { "type", (int)PresetServerType.StorageServer }, { "host", "127.0.0.1" }, { "port", (int)storageServer.Port }, { "storagePoolId", pool } }));
            return Registered();
        }

        /// <summary>
        /// A new group whose accounts go to the running storage server, and a backup account created in it through
        /// /api/account as a backup client creates its own (password "pw", encryption key "key"); the group names the
        /// server, or with byPool the server's storage pool.
        /// </summary>
        private (string Group, JToken Account) CreateAccountOnTheStorageServer(bool byPool = false)
        {
            // "link" plus 8 hex digits from a new GUID, so each call makes a group of its own.
            var group = "link" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // POST api/Groups writes the group, then ends in 500 at its given SQL "EXEC InheritGroupLicences", which
            // MariaDB does not run (reported to Garmevan.StoragePlatform.AccountServer); the group itself is kept.
            var id = Registered();
            // With byPool, the server's StoragePoolId is read and the group is allocated to that
            // pool; otherwise the group names the server by BackupServerId.
            var allocation = byPool ? (object)new { Name = group, GroupType = (int)GroupType.Group, StoragePoolId = (int)Get(Send(HttpStatusCode.OK, HttpMethod.Get, "api/storage/Servers/" + id), "StoragePoolId") }
                : new { Name = group, GroupType = (int)GroupType.Group, BackupServerId = id };
            // The status is left unchecked, for the reason given above.
            Send(Request(HttpMethod.Post, "api/Groups", JToken.FromObject(allocation).ToString()));

            // The group key is the admin password. The User-Agent and Accept headers make the call
            // look like the backup client's own, and the account's password "pw" and encryption
            // key "key" are used again by later requests.
            var (status, text, response) = Send(Request(HttpMethod.Post, "api/account", JToken.FromObject(new { GroupName = group, GroupKey = TestSettings.AdminPassword, AccountName = "account", Password = "pw", EncryptionKey = "key" }).ToString(), ("User-Agent", BackupClientAgent), ("Accept", "application/json")));
            Assert.True(status == HttpStatusCode.Created, status + " " + text);
            // A created account points its client to the client account resource.
            Assert.Equal("/api/client/account", response.Headers.Location?.OriginalString);
            return (group, JToken.Parse(text));
        }

        /// <summary>A request of the backup client of that account (its group\\account name and its encryption key).</summary>
        private static HttpRequestMessage AsClient(HttpMethod method, string path, string group)
        {
            var request = new HttpRequestMessage(method, path);
            // Basic authentication with the user name group\account and the encryption key as
            // password. For a group "link1a2b3c4d", the string "link1a2b3c4d\account:key" is UTF-8
            // encoded and then Base64 encoded.
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(group + "\\account:key")));
            request.Headers.TryAddWithoutValidation("User-Agent", BackupClientAgent);
            request.Headers.TryAddWithoutValidation("Accept", "application/json");
            return request;
        }

        [Fact]
        public void TheStorageServerIsRegisteredInItsPoolAndListed()
        {
            var id = Registered();

            var listed = Send(HttpStatusCode.OK, HttpMethod.Get, "api/storage/Servers/" + id);
            // The REST listing gives the storage server type; the console's own listing must show
            // the same address, port and pool.
            Assert.Equal((int)PresetServerType.StorageServer, (int)Get(listed, "ServerTypeId"));
            Assert.Contains(Console().GetStorageServers(), s => s.ip == "127.0.0.1" && s.port == storageServer.Port && s.storagePoolId == (int)Get(listed, "StoragePoolId"));
            // Registering the same address again, this time without a pool, is answered with a
            // message instead of "OK".
            Assert.Equal("Server is already monitored by the account server", Console().MonitorServer(new XmlRpcStruct { { "type", (int)PresetServerType.StorageServer }, { "host", "127.0.0.1" }, { "port", (int)storageServer.Port } }));
            // The system listing names each storage server by its IP:port.
            Assert.Contains(storageServer.IpPort, JArray.Parse(Send(Request(HttpMethod.Get, "api/system/storageservers", null, ("Accept", "application/json"))).Text).Values<string>());
        }

        [Fact]
        public void AnAdminRequestNamingTheStorageServerIsAnsweredByIt()
        {
            Registered();

            // The account server's own /sys/accounts handler and the storage server's answer the same path differently.
            var (status, local, _) = Send(Request(HttpMethod.Get, "sys/accounts/commstest"));
            Assert.True(status == HttpStatusCode.OK, status + " " + local);
            Assert.StartsWith("Testing calls on IASAccountService", local);
            // A Host-SS header of IP:port passes the same path to the storage server, which the
            // ISS prefix of its answer shows.
            var (proxied, text, _) = Send(Request(HttpMethod.Get, "sys/accounts/commstest", null, ("Host-SS", storageServer.IpPort)));
            Assert.True(proxied == HttpStatusCode.OK, proxied + " " + text);
            Assert.StartsWith("Testing calls on ISSAccountService", text);

            var unknown = Guid.NewGuid().ToString();
            // Host-SS also takes a server GUID; one the account server does not know gets a 404
            // that names it.
            Assert.Equal((HttpStatusCode.NotFound, "The server GUID " + unknown + " does not exist"), Answer(Request(HttpMethod.Get, "sys/accounts/commstest", null, ("Host-SS", unknown))));
        }

        [Fact]
        public void ARequestForEveryStorageServerGetsEachOnesAnswerAsJsonAndOneThatCannotGoToAllIsRefused()
        {
            Registered();

            // Host-SS "*" fans the request out. The answer is a JSON object keyed by each server's
            // IP:port, with that server's StatusCode and Response.
            var (status, text, _) = Send(Request(HttpMethod.Get, "api/system/settings/PublicPort", null, ("Host-SS", "*")));
            Assert.True(status == HttpStatusCode.OK, status + " " + text);
            var answer = JObject.Parse(text)[storageServer.IpPort];
            Assert.Equal(200, (int)answer["StatusCode"]);
            Assert.Equal(storageServer.Port.ToString(), (string)answer["Response"]);
            var all = JObject.Parse(Send(Request(HttpMethod.Get, "api/system/settings", null, ("Host-SS", "*"))).Text)[storageServer.IpPort];
            Assert.Equal(200, (int)all["StatusCode"]);
            // The full settings come back as XML text that may start with a byte order mark. The
            // mark is trimmed before parsing, and the PublicPort element must equal the configured
            // port.
            Assert.Equal(storageServer.Port.ToString(), System.Xml.Linq.XElement.Parse(((string)all["Response"]).Trim('\uFEFF')).Element("PublicPort")?.Value);

            // Both refusals are checked: DELETE is refused by its method alone, and GET on the
            // accounts listing is refused as a request that cannot go to several servers.
            Assert.Equal((HttpStatusCode.Forbidden, "This request method cannot be proxied to multiple servers"), Answer(Request(HttpMethod.Delete, "api/system/settings", null, ("Host-SS", "*"))));
            Assert.Equal((HttpStatusCode.Forbidden, "This request cannot be proxied to multiple servers"), Answer(Request(HttpMethod.Get, "api/storage/accounts", null, ("Host-SS", "*"))));
        }

        [Fact]
        public void AProxyRequestIsRefusedWithoutRemoteManagementOrWithAWrongPassword()
        {
            // With no remote management enabled, a Host-Client header in the form guid@host:port
            // is refused with a 500 and this text.
            var (status, text, _) = Send(Request(HttpMethod.Get, "api/system/info", null, ("Host-Client", Guid.NewGuid() + "@127.0.0.1:" + storageServer.Port)));
            Assert.Equal(HttpStatusCode.InternalServerError, status);
            Assert.Equal("Remote management of clients via this server is not enabled", text);

            var wrong = new HttpRequestMessage(HttpMethod.Get, "sys/accounts/commstest");
            wrong.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:wrong")));
            wrong.Headers.Add("Host-SS", storageServer.IpPort);
            var refused = Send(wrong);
            // A wrong admin password gets 401 even with a Host-SS header, so authentication
            // happens before any proxying.
            Assert.Equal(HttpStatusCode.Unauthorized, refused.Status);
        }

        [Fact]
        public void AReadOnlyUserMayNotProxyAndAStorageAdministratorOnlyReadsServersOfItsCollectionsPools()
        {
            var (group, _) = CreateAccountOnTheStorageServer();
            // Six hex digits added to both user names keep them from clashing with users of
            // earlier runs.
            var id = Guid.NewGuid().ToString("N").Substring(0, 6);
            Assert.Equal("OK", Console().AddUserAccess3("reader" + id, new AccountServer.DataContract.CreateUserAccessInfo { fullName = "reader", password = "Pa55word!x", readOnly = true }));
            Assert.Equal("OK", Console().AddUserAccess3("storage" + id, new AccountServer.DataContract.CreateUserAccessInfo { fullName = "storage", password = "Pa55word!x", storageAdmin = true, adminGroup = group }));
            // Builds a request for one of the two new users, with its Basic credentials and the
            // Host-SS header naming the storage server.
            HttpRequestMessage To(string user, HttpMethod method, string path)
            {
                var request = new HttpRequestMessage(method, path);
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(user + id + ":Pa55word!x")));
                request.Headers.Add("Host-SS", storageServer.IpPort);
                return request;
            }

            // A read-only user is refused even a GET; the storage administrator is refused the
            // POST.
            Assert.Equal((HttpStatusCode.Forbidden, "Unable to proxy requests for account reader" + id + " since user is a ReadOnly user"), Answer(To("reader", HttpMethod.Get, "sys/accounts/commstest")));
            Assert.Equal((HttpStatusCode.Forbidden, "Unable to proxy this request for account storage" + id + " since user is a Storage Administrator with restricted access"), Answer(To("storage", HttpMethod.Post, "sys/server/checkin")));
            // The group's storage server is not in a pool of the group: its existence is not told.
            Assert.Equal((HttpStatusCode.NotFound, "The server " + storageServer.IpPort + " does not exist"), Answer(To("storage", HttpMethod.Get, "sys/server/version")));
        }

        /// <summary>
        /// Drops the response, leaving the pair that the assertions compare.
        /// </summary>
        private (HttpStatusCode, string) Answer(HttpRequestMessage request)
        {
            var (status, text, _) = Send(request);
            return (status, text);
        }

        [Fact]
        public void WithRemoteManagementARequestForAClientGoesToItsAccountsStorageServer()
        {
            var (_, account) = CreateAccountOnTheStorageServer();
            // RemoteManagement is a setting shared by the whole process, so it is restored in
            // finally even when an assertion fails.
            var saved = ASGlobals.Settings.RemoteManagement;
            ASGlobals.Settings.RemoteManagement = RemoteManagementMode.RequirePassword;
            try
            {
                // The Host-Client value is the account GUID, then '@', then a host name and port;
                // the request reaches the storage server that holds the account.
                var (status, text, _) = Send(Request(HttpMethod.Get, "sys/accounts/commstest", null, ("Host-Client", (string)account["AccountGuid"] + "@client:1")));
                Assert.True(status == HttpStatusCode.OK, status + " " + text);
                Assert.StartsWith("Testing calls on ISSAccountService", text);

                var unknown = Guid.NewGuid().ToString();
                Assert.Equal("No account found with a guid of " + unknown, Send(Request(HttpMethod.Get, "sys/accounts/commstest", null, ("Host-Client", unknown + "@client:1"))).Text);
                // With the port before the '@', the value fails the guid@host:port form check.
                Assert.Equal("Invalid Host-Client header; must be in form accountGuid@hostName:port", Send(Request(HttpMethod.Get, "sys/accounts/commstest", null, ("Host-Client", unknown + ":1@client"))).Text);
            }
            finally
            {
                ASGlobals.Settings.RemoteManagement = saved;
            }
        }

        [Fact]
        public void AnAccountCreatedThroughTheAccountApiLivesOnTheStorageServerAndItsClientIsSentThere()
        {
            var (group, account) = CreateAccountOnTheStorageServer();
            // The created account names its storage server by IP:port.
            Assert.Equal(storageServer.IpPort, (string)account["StorageServer"]);

            var (status, text, _) = Send(AsClient(HttpMethod.Get, "api/client/account/servers", group));
            Assert.True(status == HttpStatusCode.OK, status + " " + text);
            // The first server in the client's list has the storage server's HTTPS base URL.
            Assert.Equal("https://" + storageServer.IpPort + "/", (string)JArray.Parse(text)[0]["BaseUrl"]);

            // Any other resource gets a session on the storage server and a redirect to it: there the session carries the
            // account (its data key), which a request without it lacks.
            var file = "api/client/files/" + new string('0', 40);
            var (redirect, _, response) = Send(AsClient(HttpMethod.Get, file + "?path=x", group));
            Assert.Equal(HttpStatusCode.Redirect, redirect);
            var location = response.Headers.Location.OriginalString;
            // Dots in the IP are escaped for the regular expression. The redirect adds a session
            // parameter first and keeps path=x after it.
            Assert.Matches("^https://" + storageServer.IpPort.Replace(".", "\\.") + "/" + file + "\\?session=[^&]+&path=x$", location);
            // No custom validation callback is set here, so the certificate the fixture trusted
            // has to pass the default chain check.
            using (var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
            {
                // The same file without a session gets 401; with the redirect's session it gets
                // anything but 401.
                Assert.Equal(HttpStatusCode.Unauthorized, client.GetAsync("https://" + storageServer.IpPort + "/" + file).Result.StatusCode);
                var atTheStorageServer = client.GetAsync(location).Result;
                Assert.True(atTheStorageServer.StatusCode != HttpStatusCode.Unauthorized, atTheStorageServer.StatusCode + " " + atTheStorageServer.Content.ReadAsStringAsync().Result);
            }
        }

        [Fact]
        public void TheAccountApiNamesAMissingFieldAndChecksTheClientsPasswordBeforeItsLicence()
        {
            // The body check names the first missing field, and the GET check names the missing
            // account parameter.
            Assert.Equal("Parameter GroupName is required", Send(Request(HttpMethod.Post, "api/account", "{}", ("User-Agent", BackupClientAgent), ("Accept", "application/json"))).Text);
            Assert.Equal("Parameter account is required", Send(Request(HttpMethod.Get, "api/account?group=x", null, ("User-Agent", BackupClientAgent))).Text);

            var (group, _) = CreateAccountOnTheStorageServer();
            // A wrong password gets the generic 403. The right one gets the licence 403, whose
            // text starts with a space. The different answers show that the password is checked
            // before the licence.
            var wrong = Send(Request(HttpMethod.Get, "api/account?group=" + group + "&account=account&key=key&password=wrong", null, ("User-Agent", BackupClientAgent)));
            Assert.Equal(HttpStatusCode.Forbidden, wrong.Status);
            Assert.Equal("One or more of the specified parameters are incorrect", wrong.Text);
            var unlicensed = Send(Request(HttpMethod.Get, "api/account?group=" + group + "&account=account&key=key&password=pw", null, ("User-Agent", BackupClientAgent)));
            Assert.Equal(HttpStatusCode.Forbidden, unlicensed.Status);
            Assert.Equal(" Insufficient licence in group " + group, unlicensed.Text);
        }

        [Fact]
        public void ASearchSessionNeedsASearchCertificateUpToTheRootGroup()
        {
            var (group, account) = CreateAccountOnTheStorageServer();
            // With no certificates on the group, a search session is a 404; an unknown account
            // GUID is a 404 as well.
            var (status, text, _) = Send(Request(HttpMethod.Post, "api/system/session?type=search&account=" + (string)account["AccountGuid"], null, ("Accept", "application/json")));
            Assert.Equal(HttpStatusCode.NotFound, status);
            Assert.Contains("BackupGroup not configured for search", text);
            Assert.Equal(HttpStatusCode.NotFound, Send(Request(HttpMethod.Post, "api/system/session?type=search&account=" + Guid.NewGuid(), null, ("Accept", "application/json"))).Status);

            // With a group certificate and a search certificate issued by it, the session comes back encrypted for the search certificate's key.
            var cert = "api/backup/Groups/" + (int)Get(((JArray)Send(HttpStatusCode.OK, HttpMethod.Get, "api/backup/Groups")).Single(g => (string)Get(g, "Name") == group), "Id") + "/cert";
            using (var groupKey = RSA.Create(2048))
            using (var searchKey = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=" + group, groupKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                // Marks the group certificate as a CA with no path length limit, as a critical
                // extension, so it can issue the search certificate.
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
                using (var groupCert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30)))
                using (var searchCert = new CertificateRequest("CN=search", searchKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).Create(groupCert, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(29), new byte[] { 1 }))
                {
                    // Each PEM is sent as a JSON string; the second PUT uses CertType=Search.
                    Assert.Equal(HttpStatusCode.NoContent, Send(Request(HttpMethod.Put, cert, JsonConvert.SerializeObject(groupCert.ExportCertificatePem()))).Status);
                    Assert.Equal(HttpStatusCode.NoContent, Send(Request(HttpMethod.Put, cert + "?CertType=Search", JsonConvert.SerializeObject(searchCert.ExportCertificatePem()))).Status);
                    var (created, session, _) = Send(Request(HttpMethod.Post, "api/system/session?type=search&account=" + (string)account["AccountGuid"], null, ("Accept", "application/json")));
                    Assert.True(created == HttpStatusCode.Created, created + " " + session);
                    // Decrypting the session with the search certificate's private key under OAEP
                    // SHA-1 shows it was encrypted for that key.
                    Assert.NotEmpty(searchKey.Decrypt(Convert.FromBase64String((string)JObject.Parse(session)["Session"]), RSAEncryptionPadding.OaepSHA1));
                }
            }
        }

        [Fact]
        public void ADataErasureRequestIsCreatedAndReadAndAMalformedOneIsRefused()
        {
            // Creating an erasure answers 302 Found, with the new request's address in Location.
            var (status, text, response) = Send(Request(HttpMethod.Post, "api/data/erasures", "{\"reason\":\"link test\",\"notes\":\"notes\"}", ("User-Agent", BackupClientAgent)));
            Assert.True(status == HttpStatusCode.Found, status + " " + text);
            var location = response.Headers.Location.OriginalString;
            // The leading '/' is trimmed so the path resolves against the base address instead of
            // replacing its path.
            Assert.Equal("link test", (string)Get(JToken.Parse(Send(Request(HttpMethod.Get, location.TrimStart('/'), null, ("User-Agent", BackupClientAgent))).Text), "reason"));

            var malformed = Send(Request(HttpMethod.Post, "api/data/erasures", "{\"reason\":\"no notes\"}", ("User-Agent", BackupClientAgent)));
            // A body without notes is refused, with the reason in the status line rather than the
            // body.
            Assert.Equal((HttpStatusCode.BadRequest, "Malformed JSON body"), (malformed.Status, malformed.Response.ReasonPhrase));
            var results = Send(Request(HttpMethod.Get, location.TrimStart('/') + "/results", null, ("User-Agent", BackupClientAgent)));
            // Results need a session holding account keys; the audit at this point has the single
            // "Created" entry.
            Assert.Equal((HttpStatusCode.BadRequest, "A session with authorised accounts is required to perform this request"), (results.Status, results.Response.ReasonPhrase));
            Assert.Equal("Created", (string)JArray.Parse(Send(Request(HttpMethod.Get, location.TrimStart('/') + "/audit", null, ("User-Agent", BackupClientAgent))).Text).Single()["action"]);

            // A session given the key of an account on the storage server (in a group allocated by pool) reads them.
            var (_, account) = CreateAccountOnTheStorageServer(byPool: true);
            // A rolling session is opened, and the PUT maps the account GUID to its encryption key
            // "key".
            var session = (string)JToken.Parse(Send(Request(HttpMethod.Post, "api/sessions?type=rolling", null, ("Accept", "application/json"))).Text)["Session"];
            var keys = Send(Request(HttpMethod.Put, "api/sessions/keys", new JObject { [(string)account["AccountGuid"]] = "key" }.ToString(), ("Session", session)));
            Assert.True(keys.Status == HttpStatusCode.OK, keys.Status + " " + keys.Text);
            var read = Send(Request(HttpMethod.Get, location.TrimStart('/') + "/results", null, ("User-Agent", BackupClientAgent), ("Session", session)));
            Assert.True(read.Status == HttpStatusCode.OK, read.Status + " " + read.Text);
            Assert.IsType<JArray>(JToken.Parse(read.Text));
        }

        [Fact]
        public void AnErasureOnTheStorageServerAnswersItsResultForTheAccount()
        {
            var (_, account) = CreateAccountOnTheStorageServer();
            var accountGuid = (string)account["AccountGuid"];
            var session = (string)JToken.Parse(Send(Request(HttpMethod.Post, "api/sessions?type=rolling", null, ("Accept", "application/json"))).Text)["Session"];
            Assert.Equal(HttpStatusCode.OK, Send(Request(HttpMethod.Put, "api/sessions/keys", new JObject { [accountGuid] = "key" }.ToString(), ("Session", session))).Status);
            // The erasure's address, made relative as above, is the base for its files, results
            // and approval.
            var location = Send(Request(HttpMethod.Post, "api/data/erasures", "{\"reason\":\"results\",\"notes\":\"notes\"}", ("User-Agent", BackupClientAgent))).Response.Headers.Location.OriginalString.TrimStart('/');

            // One file of a backup the account does not have: the storage server's task reports that backup with an error.
            var backupDate = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            // One mount with item range "1" in a backup date the new account has no backup for.
            var files = new dtoFileErasure { AccountId = accountGuid, Backups = new[] { new dtoBackup { BackupDate = backupDate, Mounts = new[] { new dtoMount { MountId = Guid.NewGuid(), ItemRanges = "1" } } } } };
            var added = Send(Request(HttpMethod.Post, location + "/files", JsonConvert.SerializeObject(files), ("User-Agent", BackupClientAgent), ("Session", session)));
            Assert.True(added.Status == HttpStatusCode.OK, added.Status + " " + added.Text);
            // The request's files of every account: the administrator reads them, a console user without a role does not.
            var listed = Send(Request(HttpMethod.Get, location + "/files", null, ("User-Agent", BackupClientAgent)));
            Assert.True(listed.Status == HttpStatusCode.OK, listed.Status + " " + listed.Text);
            Assert.Equal(accountGuid, (string)Assert.Single(JObject.Parse(listed.Text)["erasures"])["accountId"]);
            var name = "user" + Guid.NewGuid().ToString("N").Substring(0, 12);
            // A console user made with no role, whose read of the files must be refused.
            Send(HttpStatusCode.Created, HttpMethod.Post, "api/access/Users", new { Name = name, Password = "Long enough 1!", EmailAddress = name + "@example.com" });
            var byUser = new HttpRequestMessage(HttpMethod.Get, location + "/files");
            byUser.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(name + ":Long enough 1!")));
            byUser.Headers.TryAddWithoutValidation("User-Agent", BackupClientAgent);
            Assert.Equal(HttpStatusCode.Forbidden, Send(byUser).Status);
            // Approving the request with PATCH lets the storage server's task run.
            var approved = Send(Request(HttpMethod.Patch, location, "{\"status\":\"Approved\"}", ("User-Agent", BackupClientAgent), ("Session", session)));
            Assert.True(approved.Status == HttpStatusCode.NoContent, approved.Status + " " + approved.Text);

            JToken servers = null;
            // Reads the results once a second for up to 3 minutes until the single result has
            // servers. The sleep sits in the loop's iterator, so it follows every read. If nothing
            // arrives in time, the Single check below fails.
            for (var clock = Stopwatch.StartNew(); clock.Elapsed < TimeSpan.FromMinutes(3) && !(servers?.HasValues ?? false); Thread.Sleep(1000))
            {
                var read = Send(Request(HttpMethod.Get, location + "/results", null, ("User-Agent", BackupClientAgent), ("Session", session)));
                Assert.True(read.Status == HttpStatusCode.OK, read.Status + " " + read.Text);
                var result = Assert.Single(JArray.Parse(read.Text));
                Assert.Equal(accountGuid, (string)result["accountId"]);
                servers = result["servers"];
            }

            var server = Assert.Single(servers);
            // The server in the result is identified by the storage server's GUID from the
            // listing.
            var serverGuid = (string)Get(Send(HttpStatusCode.OK, HttpMethod.Get, "api/storage/Servers/" + Registered()), "ServerGuid");
            Assert.Equal(serverGuid, (string)server["serverId"]);
            Assert.Equal(backupDate, (DateTime)Assert.Single(server["backups"])["backupDate"]);
        }

        [Fact]
        public void TheDatabaseIsBackedUpToTheStorageServerAndAChangedRowComesBackFromIt()
        {
            Registered();
            var name = "backed up pool " + Guid.NewGuid().ToString("N");
            var id = (int)Get(Send(HttpStatusCode.Created, HttpMethod.Post, "api/storage/Pools", new { Name = name }), "Id");
            var console = Console();
            // The backup includes the pool just created.
            Assert.Equal("OK", console.BackupDatabase());

            // The backup runs in the background: the restore answers once the storage server keeps it.
            var clock = Stopwatch.StartNew();
            while (true)
            {
                try
                {
                    // Each failed restore comes back as an XML-RPC fault and is retried every 500
                    // ms. After 60 s the filter lets the fault fail the test.
                    Assert.Equal("OK", console.RestoreDatabase());
                    break;
                }
                catch (XmlRpcFaultException) when (clock.Elapsed < TimeSpan.FromSeconds(60))
                {
                    Thread.Sleep(500);
                }
            }

            // A rename after the backup. The second restore brings back the backed-up name, which
            // shows the restored rows came from the storage server's copy.
            Send(HttpStatusCode.NoContent, HttpMethod.Put, "api/storage/Pools/" + id, new { Id = id, Name = name + " changed" });
            Assert.Equal(name + " changed", (string)Get(Send(HttpStatusCode.OK, HttpMethod.Get, "api/storage/Pools/" + id), "Name"));
            Assert.Equal("OK", console.RestoreDatabase());
            Assert.Equal(name, (string)Get(Send(HttpStatusCode.OK, HttpMethod.Get, "api/storage/Pools/" + id), "Name"));
        }

        [Fact]
        public void AnAdministratorOpensASessionAndAnUnknownTypeIsRefused()
        {
            var (status, text, _) = Send(Request(HttpMethod.Post, "api/sessions?type=rolling", null, ("Accept", "application/json")));
            Assert.True(status == HttpStatusCode.Created, status + " " + text);
            // The session echoes the query string it was opened with.
            Assert.Equal("type=rolling", (string)JToken.Parse(text)["QueryString"]);

            var refused = Send(Request(HttpMethod.Post, "api/sessions?type=nothing", null, ("Accept", "application/json")));
            // An unknown type is refused with a 403 whose reason phrase lists the valid types.
            Assert.Equal((HttpStatusCode.Forbidden, "Session type not defined, valid options are: Fixed, Rolling or OnceOff"), (refused.Status, refused.Response.ReasonPhrase));
        }

        [Fact]
        public void ALogSessionIsOpenedOnTheStorageServerOnceItIsSeenOnline()
        {
            // The program reads its logs folder from its environment (LogApiService), as the service's start sets it.
            if (Environment.GetEnvironmentVariable("LogsFolder") == null)
            {
                // A new temporary folder, set only when the variable is missing, so a folder that
                // is already configured is kept.
                var logs = Path.Combine(Path.GetTempPath(), "sp-link-logs-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(logs);
                Environment.SetEnvironmentVariable("LogsFolder", logs);
            }
            var id = Registered();
            // Asks the account server to scan its storage servers, then checks OnLine up to 80
            // times at 250 ms, or 20 s. The session request runs after the loop whether or not the
            // server came online.
            Assert.Equal("OK", new ServerScan("https://127.0.0.1:" + server.Port + "/RPC2").CheckServers());
            for (var i = 0; i < 80 && !(bool)Get(Send(HttpStatusCode.OK, HttpMethod.Get, "api/storage/Servers/" + id), "OnLine"); i++)
            {
                Thread.Sleep(250);
            }

            var (status, text, _) = Send(Request(HttpMethod.Get, "api/logs/session?server=" + storageServer.IpPort, null, ("Accept", "application/json")));
            Assert.True(status == HttpStatusCode.Created, status + " " + text);
            // A log session opened on the storage server reports the AccountServerPrimary session
            // type.
            Assert.Equal((int)HttpSessionType.AccountServerPrimary, (int)JToken.Parse(text)["SessionType"]);

            // A missing server parameter and one that is not a server address get different texts.
            Assert.Equal("Server address not specified", Send(Request(HttpMethod.Get, "api/logs/session", null, ("Accept", "application/json"))).Text);
            Assert.Equal("Invalid Server nothing", Send(Request(HttpMethod.Get, "api/logs/session?server=nothing", null, ("Accept", "application/json"))).Text);
        }

        [Fact]
        public void TheTaskActivityIsServedAsJson()
        {
            // The detailed activity comes back as a JSON array.
            var (status, text, _) = Send(Request(HttpMethod.Get, "api/activity?format=detailed", null, ("Accept", "application/json")));
            Assert.True(status == HttpStatusCode.OK, status + " " + text);
            Assert.IsType<JArray>(JToken.Parse(text));
        }

        /// <summary>The console's call that has the account server look its storage servers up.</summary>
        private sealed class ServerScan : SPXmlRpcClient
        {
            /// <summary>
            /// Admin credentials and the console's User-Agent, as the console's own calls send
            /// them.
            /// </summary>
            public ServerScan(string url)
                : base(url, "admin", TestSettings.AdminPassword)
            {
                Headers.Add("User-Agent", ConsoleClient.CurrentConsole);
            }

            /// <summary>
            /// The attribute maps this method to service.CheckServers, and Invoke with the method's
            /// name sends that call.
            /// </summary>
            [XmlRpcMethod("service.CheckServers")] public string CheckServers() => (string)Invoke(nameof(CheckServers));
        }

        [Fact]
        public void TheDeploymentDefaultsAreServed()
        {
            var (status, text, _) = Send(Request(HttpMethod.Get, "api/deploy/defaults", null, ("Accept", "application/json")));
            Assert.True(status == HttpStatusCode.OK, status + " " + text);
            Assert.Contains("Edition", text);

            // A POST with no template is refused with a 400 that names the missing template in its
            // reason phrase.
            var empty = Send(Request(HttpMethod.Post, "api/deploy", null, ("Accept", "application/json")));
            Assert.Equal((HttpStatusCode.BadRequest, "dtoDeploymentTemplate not provided"), (empty.Status, empty.Response.ReasonPhrase));
        }

        [Fact]
        public void AnAgentReadsItsSessionAndOneWithoutAnIdIsRefused()
        {
            // A fixed session's id, which the agent endpoint reads back; without an id the request
            // is refused with a message.
            var session = (string)JToken.Parse(Send(Request(HttpMethod.Post, "api/sessions?type=fixed", null, ("Accept", "application/json"))).Text)["Session"];
            var (status, text, _) = Send(Request(HttpMethod.Get, "api/agents/session/" + session, null, ("Accept", "application/json")));
            Assert.True(status == HttpStatusCode.OK, status + " " + text);
            Assert.Contains(session, text);
            var refused = Send(Request(HttpMethod.Get, "api/agents/session", null, ("Accept", "application/json")));
            Assert.Equal("No session id specified", refused.Text);
        }
    }
}
