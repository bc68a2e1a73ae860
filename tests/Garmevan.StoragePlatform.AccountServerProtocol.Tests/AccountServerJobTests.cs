/*
 * Exercises the running account server end to end over HTTPS through the shared host fixture,
 * mostly as the admin user via AsAdmin. Some requests are made as freshly seeded users with Basic
 * authentication, or carry a passcode transaction as a Bearer token. Rows the server needs are
 * often written straight to the database with Entity Framework, and names get random suffixes so
 * repeated runs do not collide. The constructor swaps the process-wide certificate check and
 * Dispose restores it, so the swap lasts one test. Two tests start the program as a separate
 * dotnet process, and several change global settings and restore them in finally.
 */
using System;
using System.Data.Entity;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

using Garmevan.StoragePlatform.AccountServer;
using Garmevan.StoragePlatform.AccountServer.DataAccess.Enums;
using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;

using Newtonsoft.Json.Linq;

using Renvinex.Utilities.Strings;

using Xunit;

using HttpMethod = System.Net.Http.HttpMethod;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Tests
{
    /// <summary>
    /// More jobs of the running server (AccountServerHost): password reset, user roles, the user store, report
    /// schedules, a group's licences, pools, certificate and accounts, agent module updates, /api/webapps, a collection's
    /// signup token and the program's log.
    /// </summary>
    [Collection(TestSettings.Collection)]
    public class AccountServerJobTests : IDisposable
    {
        /// <summary>
        /// Shared host from the collection fixture; its Client, Port and AsAdmin serve the tests.
        /// </summary>
        private readonly AccountServerHost server;
        private readonly HttpClient client;
        /// <summary>
        /// The process-wide callback in place before this instance replaced it.
        /// </summary>
        private readonly System.Net.Security.RemoteCertificateValidationCallback savedValidation;

        /// <summary>
        /// xUnit makes a new instance for each test, so the callback is swapped and restored around
        /// every test.
        /// </summary>
        public AccountServerJobTests(AccountServerHost server)
        {
            this.server = server;
            client = server.Client;

            // The console trusts the server's own certificate; any other goes to the program's check.
            savedValidation = ServicePointManager.ServerCertificateValidationCallback;
            // Compares the presented certificate's hash string with the thumbprint of the
            // program's server certificate; on a mismatch the program's own validation decides.
            ServicePointManager.ServerCertificateValidationCallback = (sender, cert, chain, errors) =>
                cert?.GetCertHashString() == Globals.ServerCertificate?.Thumbprint || ServerCertificateHelper.OnServerCertificateValidation(sender, cert, chain, errors);
        }

        public void Dispose()
        {
            // Puts back the callback saved at construction, so later code sees the earlier check.
            ServicePointManager.ServerCertificateValidationCallback = savedValidation;
        }

        /// <summary>
        /// The prefix plus the first eight hex characters of a new GUID, for example "reset"
        /// followed by eight characters such as 3f9a0c12.
        /// </summary>
        private static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>
        /// Blocks on the send and on the body read with Result, and returns status, body and reason
        /// phrase without judging the status.
        /// </summary>
        private (HttpStatusCode Status, string Text, string Reason) Answer(HttpRequestMessage request)
        {
            var response = client.SendAsync(request).Result;
            return (response.StatusCode, response.Content.ReadAsStringAsync().Result, response.ReasonPhrase);
        }

        /// <summary>
        /// Sends as admin with any body serialised to JSON, or no body when it is null, and asserts
        /// the expected status with method, path, status and body in the failure message.
        /// </summary>
        private JToken Send(HttpStatusCode expected, HttpMethod method, string path, object body = null)
        {
            var (status, text, _) = Answer(server.AsAdmin(method, path, body == null ? null : Newtonsoft.Json.JsonConvert.SerializeObject(body)));
            Assert.True(expected == status, method + " " + path + ": " + status + " " + text);
            // An empty body gives null, text starting with { or [ is parsed, and anything else
            // becomes a string JValue, so plain replies such as a PEM or a key value still come
            // back as a token.
            return text.Length == 0 ? null : text.StartsWith("{") || text.StartsWith("[") ? JToken.Parse(text) : new JValue(text);
        }

        /// <summary>
        /// The name lookup ignores case, so Id and id both match; the item must be a JObject or the
        /// cast throws.
        /// </summary>
        private static JToken Get(JToken item, string name) => ((JObject)item).GetValue(name, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Builds a JSON request with no admin credentials; a transaction id, when given, goes as a
        /// Bearer token, the way the passcode tests pass the tx_id of a challenge.
        /// </summary>
        private static HttpRequestMessage Json(HttpMethod method, string path, JObject body, string transaction = null)
        {
            var request = new HttpRequestMessage(method, path) { Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json") };
            if (transaction != null)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", transaction);
            }
            return request;
        }

        /// <summary>
        /// api/timezone only serves to see whether the Basic credentials are accepted; callers
        /// compare the result with Unauthorized.
        /// </summary>
        private HttpStatusCode SignIn(string user, string password)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "api/timezone");
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password)));
            return client.SendAsync(request).Result.StatusCode;
        }

        [Fact]
        public void ATenantUsersPasswordIsResetWithAMailedPasscodeAndAnUnknownTenantIsRefused()
        {
            string name = Unique("reset");
            string baseUrl = "https://" + name + ".example";
            using (var db = new StoragePlatformEntities())
            {
                var tenant = db.Tenants.Add(new Tenants { Name = name, BaseUrl = baseUrl });
                db.SaveChanges();
                // The password is stored as the Base64 of its MD5 hash, which the server accepts
                // at sign-in, as the next assert shows.
                db.AccessUser.Add(new AccessUsers { Name = name, PasswordHash = Conversion.ToBase64(Conversion.ToMD5Hash("Old password 1!")), TenantId = tenant.Id, EmailAddress = name + "@example.com", UserGuid = Guid.NewGuid(), CreatedOn = DateTime.UtcNow });
                db.SaveChanges();
            }
            // Proves the old password works before the reset, so the later Unauthorized comes from
            // the reset.
            Assert.NotEqual(HttpStatusCode.Unauthorized, SignIn(name, "Old password 1!"));

            // The same fields as the real challenge below, but with a base URL no tenant holds,
            // and it is refused with BadRequest.
            var unknown = Answer(Json(HttpMethod.Post, "auth/Challenge", new JObject { ["tenant"] = "https://nobody.example", ["email_address"] = name + "@example.com", ["delivery_type"] = 1, ["tx_purpose"] = 2 }));
            Assert.Equal(HttpStatusCode.BadRequest, unknown.Status);

            using (var mailbox = new SmtpSink())
            {
                // Mail goes to a local SMTP sink listening on its own port, with no login.
                ASGlobals.Settings.SMTPSettings = "Host=127.0.0.1,Port=" + mailbox.Port + ",LoginType=NONE";
                ASGlobals.Settings.NotifyFromAddress = "accountserver@example.com";
                // The address is sent upper-cased and the user is still found, so the lookup does
                // not depend on the case of the address.
                var asked = Answer(Json(HttpMethod.Post, "auth/Challenge", new JObject { ["tenant"] = baseUrl, ["email_address"] = name.ToUpperInvariant() + "@example.com", ["delivery_type"] = 1, ["tx_purpose"] = 2 }));
                Assert.True(asked.Status == HttpStatusCode.OK, asked.Status + " " + asked.Text);
                // tx_id names the transaction for the validate and password calls that follow.
                var transaction = (string)Get(JToken.Parse(asked.Text), "tx_id");

                // Waits up to 20 seconds; null means no mail arrived.
                var mail = mailbox.Next(TimeSpan.FromSeconds(20));
                Assert.NotNull(mail);
                // The passcode is the word after "passcode is" up to the full stop; an empty match
                // fails the next assert with the whole mail shown.
                var passcode = System.Text.RegularExpressions.Regex.Match(mail, @"passcode is (\w+)\.").Groups[1].Value;
                Assert.True(passcode.Length > 0, mail);

                // The new password needs the verified passcode.
                Assert.Equal(HttpStatusCode.BadRequest, Answer(Json(HttpMethod.Post, "auth/Password", new JObject { ["password"] = "New password 2!" }, transaction)).Status);
                // Validation sends the passcode and the same purpose under the transaction's
                // Bearer token.
                var verified = Answer(Json(HttpMethod.Post, "auth/Validate", new JObject { ["token"] = passcode, ["tx_purpose"] = 2 }, transaction));
                Assert.True(verified.Status == HttpStatusCode.OK, verified.Status + " " + verified.Text);
                // The password request refused earlier now succeeds on the validated transaction.
                var changed = Answer(Json(HttpMethod.Post, "auth/Password", new JObject { ["password"] = "New password 2!" }, transaction));
                Assert.True(changed.Status == HttpStatusCode.OK, changed.Status + " " + changed.Text);
            }

            // The old password no longer signs in, and the new one does.
            Assert.Equal(HttpStatusCode.Unauthorized, SignIn(name, "Old password 1!"));
            Assert.NotEqual(HttpStatusCode.Unauthorized, SignIn(name, "New password 2!"));
        }

        [Fact]
        public void AResellersCollectionSignupTokenChecksTheAvailabilityOfANewTenantsName()
        {
            string name = Unique("reseller");
            string collection = Unique("signup collection ");
            // The group is made through the console's XML-RPC endpoint, which answers OK, and is
            // turned into a collection in the database below.
            Assert.Equal("OK", new ConsoleClient("https://127.0.0.1:" + server.Port + "/RPC2", "admin", TestSettings.AdminPassword, ConsoleClient.CurrentConsole).AddGroup(collection, "create-key", string.Empty));
            int id;
            using (var db = new StoragePlatformEntities())
            {
                var tenant = db.Tenants.Add(new Tenants { Name = name, BaseUrl = "https://" + name + ".example" });
                db.SaveChanges();
                // ResellerId is the user's own tenant and Admin is set, so the user is that
                // tenant's reseller.
                db.AccessUser.Add(new AccessUsers { Name = name, PasswordHash = Conversion.ToBase64(Conversion.ToMD5Hash("Reseller password 1!")), TenantId = tenant.Id, ResellerId = tenant.Id, Admin = true, UserGuid = Guid.NewGuid(), CreatedOn = DateTime.UtcNow });
                var group = db.BackupGroup.Single(g => g.Name == collection && !g.Deleted);
                group.GroupType = (int)AccountServer.DataAccess.Enums.GroupType.Collection;
                group.MaxUsers = -1;
                db.SaveChanges();
                id = group.Id;
            }
            // Asks for the collection's signup token as the reseller; the reply body is the token,
            // used as text in the availability query.
            var ask = new HttpRequestMessage(HttpMethod.Get, "api/backup/Groups/signup/" + id);
            ask.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(name + ":Reseller password 1!")));
            var issued = Answer(ask);
            Assert.True(issued.Status == HttpStatusCode.OK, issued.Status + " " + issued.Text);

            using (var mailbox = new SmtpSink())
            {
                ASGlobals.Settings.SMTPSettings = "Host=127.0.0.1,Port=" + mailbox.Port + ",LoginType=NONE";
                ASGlobals.Settings.NotifyFromAddress = "accountserver@example.com";
                // This challenge names no tenant, unlike the reset flow; the tx_id is read from
                // its JSON reply.
                var transaction = (string)Get(JToken.Parse(Answer(Json(HttpMethod.Post, "auth/Challenge", new JObject { ["email_address"] = name + "@example.com", ["delivery_type"] = 1, ["tx_purpose"] = 1 })).Text), "tx_id");
                // A missing mail becomes an empty string, so the match yields an empty passcode
                // and the validate assert fails instead of a null throwing here.
                var passcode = System.Text.RegularExpressions.Regex.Match(mailbox.Next(TimeSpan.FromSeconds(20)) ?? string.Empty, @"passcode is (\w+)\.").Groups[1].Value;
                Assert.Equal(HttpStatusCode.OK, Answer(Json(HttpMethod.Post, "auth/Validate", new JObject { ["token"] = passcode, ["tx_purpose"] = 1 }, transaction)).Status);

                // A new tenant name and base URL, both unused, are checked with the signup token
                // under the validated transaction.
                var available = new HttpRequestMessage(HttpMethod.Get, "api/access/Availability?name=" + Unique("tenant") + "&baseUrl=https://" + Unique("new") + ".example&token=" + issued.Text);
                available.Headers.Authorization = new AuthenticationHeaderValue("Bearer", transaction);
                var answer = Answer(available);
                // Availability answers with the plain text true.
                Assert.Equal((HttpStatusCode.OK, "true"), (answer.Status, answer.Text));
            }
        }

        [Fact]
        public void TheProgramWritesItsLogIntoLogsFolderWhereApiLogsReadsIt()
        {
            // The program run as the README runs it, with no admin password: it logs its start and stops.
            var root = Path.Combine(Path.GetTempPath(), "sp-as-log-" + Guid.NewGuid().ToString("N"));
            var logs = Path.Combine(root, "logs");
            // Standard output is redirected and read to its end so the child cannot stall on a
            // full pipe before it exits.
            var info = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true };
            // Runs the repository's Debug build of the program, so that build has to exist first.
            info.ArgumentList.Add(Path.Combine(StorageServerProcess.RepoRoot, "AccountServer", "bin", "Debug", "net10.0", "AccountServer.dll"));
            // A new, empty settings folder under the temporary root; the expected exit code is the
            // NoPasswordError value.
            info.Environment["SettingsFolder"] = Path.Combine(root, "settings");
            info.Environment["LogsFolder"] = logs;
            using (var process = Process.Start(info))
            {
                process.StandardOutput.ReadToEnd();
                Assert.Equal((int)StartupError.NoPasswordError, process.WaitAndExitCode());
            }

            // The running server reads the same folder, as the README's commands name it.
            var saved = Environment.GetEnvironmentVariable("LogsFolder");
            // Setting LogsFolder in this process points the hosted server's log reading at the
            // child's folder; finally restores the old value.
            Environment.SetEnvironmentVariable("LogsFolder", logs);
            try
            {
                // Today's log is asked for by local date in yyyy-MM-dd form and must hold the
                // child's start line.
                Assert.Contains("Starting AccountServer", Send(HttpStatusCode.OK, HttpMethod.Get, "api/logs/info/" + DateTime.Now.ToString("yyyy-MM-dd")).ToString());
            }
            finally
            {
                // Restores the saved value; when it was null, SetEnvironmentVariable removes the
                // variable.
                Environment.SetEnvironmentVariable("LogsFolder", saved);
            }
        }

        [Fact]
        public void AnInstalledServiceKeepsItsSettingsInItsFolderUnderGarmevanPro()
        {
            // The program as the installer configures and the service manager starts it: -ServiceName, no SettingsFolder.
            var name = Unique("AS_Test_");
            // The service's folder: CommonApplicationData, then Garmevan Pro, then the service
            // name.
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Garmevan Pro", name);
            // Starts the program once with -ServiceName, -Configure and one NAME=value setting,
            // and returns its exit code.
            int Configure(string value)
            {
                var info = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true };
                info.ArgumentList.Add(Path.Combine(StorageServerProcess.RepoRoot, "AccountServer", "bin", "Debug", "net10.0", "AccountServer.dll"));
                info.ArgumentList.Add("-ServiceName=" + name);
                info.ArgumentList.Add("-Configure");
                info.ArgumentList.Add(value);
                // The child would otherwise inherit SettingsFolder from this process, so it is
                // removed to make the program fall back to the service's folder.
                info.Environment.Remove("SettingsFolder");
                info.Environment["LogsFolder"] = Path.Combine(folder, "logs");
                using (var process = Process.Start(info))
                {
                    process.StandardOutput.ReadToEnd();
                    return process.WaitAndExitCode();
                }
            }
            try
            {
                // Two separate runs, one setting each; exit code 0 means the setting was accepted.
                Assert.Equal(0, Configure("ASPUBLICPORT=18555"));
                Assert.Equal(0, Configure("ASPUBLICIP=127.0.0.1"));

                // The second run read what the first wrote there.
                var saved = new ASSettings();
                // Loads Settings.xml from the service folder into a new ASSettings; both values
                // must be present, so the port written by the first run survived the second run's
                // write.
                Renvinex.Utilities.Settings.SettingsManager.Load(Path.Combine(folder, "Settings.xml"), saved, false);
                // PublicIp must hold exactly one address, or Single throws.
                Assert.Equal((18555, "127.0.0.1"), ((int)saved.PublicPort, saved.PublicIp.Single()));
            }
            finally
            {
                // Removes the whole service folder, logs included, even when an assert failed.
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void AUserGetsOneRoleInAGroupWhichIsTakenBack()
        {
            string name = Unique("roleuser");
            // A new console user is made by the admin, and the reply's Id is the user id.
            var user = (int)Get(Send(HttpStatusCode.Created, HttpMethod.Post, "api/access/Users", new { Name = name, Password = "Long enough 1!" }), "Id");
            int role;
            using (var db = new StoragePlatformEntities())
            {
                // The role is added straight to the database, not through the API.
                var row = db.AccessRoles.Add(new AccessRoles { Name = Unique("role "), Description = "test role" });
                db.SaveChanges();
                role = row.Id;
            }
            // The root group is the one whose ParentId is null; Single fails unless there is
            // exactly one.
            int root = (int)Get(((JArray)Send(HttpStatusCode.OK, HttpMethod.Get, "api/backup/Groups")).Single(g => Get(g, "ParentId").Type == JTokenType.Null), "Id");

            var created = Send(HttpStatusCode.Created, HttpMethod.Post, "api/access/UserRoles", new { BackupGroupId = root, AccessUserId = user, AccessRoleId = role });
            // Exactly one assignment for the user, carrying the role just given.
            var listed = Assert.Single((JArray)Send(HttpStatusCode.OK, HttpMethod.Get, "api/access/UserRoles?accessUserId=" + user));
            Assert.Equal(role, (int)Get(listed, "AccessRoleId"));

            // One role per user and group; an unknown group is named.
            var twice = Send(HttpStatusCode.BadRequest, HttpMethod.Post, "api/access/UserRoles", new { BackupGroupId = root, AccessUserId = user, AccessRoleId = role });
            Assert.Contains("A role assignment already exists", twice.ToString());
            // An id expected to match no group; the reply text names it.
            var noGroup = Send(HttpStatusCode.BadRequest, HttpMethod.Post, "api/access/UserRoles", new { BackupGroupId = 987654321, AccessUserId = user, AccessRoleId = role });
            Assert.Contains("Backup group not found with ID 987654321", noGroup.ToString());

            // Deleting by the assignment's own Id leaves the user with none.
            Send(HttpStatusCode.OK, HttpMethod.Delete, "api/access/UserRoles/" + (int)Get(created, "Id"));
            Assert.Empty((JArray)Send(HttpStatusCode.OK, HttpMethod.Get, "api/access/UserRoles?accessUserId=" + user));
        }

        [Fact]
        public void TheUserStoreKeepsAValueUnderItsKey()
        {
            string key = Unique("key");
            // The body is the JSON string "first", stored under the key and read back as Value.
            Send(HttpStatusCode.Created, HttpMethod.Post, "api/access/user/Store/" + key, "first");
            Assert.Equal("first", (string)Get(Send(HttpStatusCode.OK, HttpMethod.Get, "api/access/user/Store/" + key), "Value"));
            // Posting under an existing key again also answers Created and replaces the value.
            Send(HttpStatusCode.Created, HttpMethod.Post, "api/access/user/Store/" + key, "second");
            Assert.Equal("second", (string)Get(Send(HttpStatusCode.OK, HttpMethod.Get, "api/access/user/Store/" + key), "Value"));
            Send(HttpStatusCode.OK, HttpMethod.Delete, "api/access/user/Store/" + key);
            // After the delete the key reads as NotFound.
            Send(HttpStatusCode.NotFound, HttpMethod.Get, "api/access/user/Store/" + key);
        }

        [Fact]
        public void AConsoleUsersContactMessagesAreStoredARowEach()
        {
            string name = Unique("contact");
            // Admin is set on the new user, and the messages are then sent as that user with Basic
            // authentication, not as the fixture's admin.
            var user = (int)Get(Send(HttpStatusCode.Created, HttpMethod.Post, "api/access/Users", new { Name = name, Password = "Long enough 1!", Admin = true }), "Id");
            // A window of one minute before and after the sends bounds LogDateTime in the query
            // below.
            var before = DateTime.UtcNow.AddMinutes(-1);
            foreach (var text in new[] { "first", "second" })
            {
                var request = Json(HttpMethod.Post, "api/access/user/Messages", new JObject { ["Context"] = name, ["Message"] = text });
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(name + ":Long enough 1!")));
                var (status, body, _) = Answer(request);
                Assert.True(status == HttpStatusCode.Created, status + " " + body);
            }
            using (var db = new StoragePlatformEntities())
            {
                // Raw SQL on Web.Messages with @p0 to @p3 bound to the four arguments in order;
                // each message is one unprocessed contact-request row, returned in Id order.
                Assert.Equal(new[] { "first", "second" }, db.Database.SqlQuery<string>("SELECT Message FROM Web.Messages WHERE Context = @p0 AND AccessUserId = @p1 AND ContactRequest = 1 AND Processed = 0 AND LogDateTime BETWEEN @p2 AND @p3 ORDER BY Id",
                    name, user, before, DateTime.UtcNow.AddMinutes(1)).ToArray());
            }
        }

        [Fact]
        public void AReportScheduleIsCreatedReadAndDeletedAndOneForAnUnknownReportIsNotFound()
        {
            int report;
            using (var db = new StoragePlatformEntities())
            {
                var row = db.Report.Add(new Reports { Name = Unique("ScheduledReport"), Description = "schedule test report", Category = "Test" });
                db.SaveChanges();
                report = row.Id;
            }

            // A report id expected to match no report gives NotFound.
            Send(HttpStatusCode.NotFound, HttpMethod.Post, "api/report/Schedules", new { ReportId = 987654321, Name = "nothing" });
            var name = Unique("schedule ");
            // The schedule starts one day ahead; the Created reply carries the new Id.
            var created = Send(HttpStatusCode.Created, HttpMethod.Post, "api/report/Schedules", new { ReportId = report, Name = name, Description = "daily", Schedule = new { StartDate = DateTime.UtcNow.AddDays(1) } });
            var id = (int)Get(created, "Id");
            Assert.Equal(name, (string)Get(Send(HttpStatusCode.OK, HttpMethod.Get, "api/report/Schedules/" + id), "Name"));
            Assert.Contains((JArray)Send(HttpStatusCode.OK, HttpMethod.Get, "api/report/Schedules"), s => (int)Get(s, "Id") == id);
            // After the delete, reading the schedule by Id gives NotFound.
            Send(HttpStatusCode.OK, HttpMethod.Delete, "api/report/Schedules/" + id);
            Send(HttpStatusCode.NotFound, HttpMethod.Get, "api/report/Schedules/" + id);
        }

        [Fact]
        public void AGroupsCertificateLicencesPoolsAndAccountsAreServed()
        {
            string group = Unique("jobs group ");
            // The group is made through the console and found by name in the API's group list.
            Assert.Equal("OK", new ConsoleClient("https://127.0.0.1:" + server.Port + "/RPC2", "admin", TestSettings.AdminPassword, ConsoleClient.CurrentConsole).AddGroup(group, "create-key", string.Empty));
            int id = (int)Get(((JArray)Send(HttpStatusCode.OK, HttpMethod.Get, "api/backup/Groups")).Single(g => (string)Get(g, "Name") == group), "Id");

            // Licences and pools need only be JSON arrays here; a new group has no accounts.
            Assert.IsType<JArray>(Send(HttpStatusCode.OK, HttpMethod.Get, "api/backup/Groups/" + id + "/licences"));
            Assert.IsType<JArray>(Send(HttpStatusCode.OK, HttpMethod.Get, "api/backup/Groups/" + id + "/pools"));
            Assert.Empty((JArray)Send(HttpStatusCode.OK, HttpMethod.Get, "api/backup/Groups/" + id + "/accounts"));

            // No certificate yet gives NotFound.
            Send(HttpStatusCode.NotFound, HttpMethod.Get, "api/backup/Groups/" + id + "/cert");
            string pem;
            // A self-signed RSA 2048 certificate, valid from a day ago for 30 days, is made in
            // memory and exported as PEM text.
            using (var rsa = RSA.Create(2048))
            using (var certificate = new CertificateRequest("CN=" + group, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30)))
            {
                pem = certificate.ExportCertificatePem();
            }
            // The PEM goes as a JSON string body, and reading it back gives the same text.
            Send(HttpStatusCode.NoContent, HttpMethod.Put, "api/backup/Groups/" + id + "/cert", pem);
            Assert.Equal(pem, (string)Send(HttpStatusCode.OK, HttpMethod.Get, "api/backup/Groups/" + id + "/cert"));
            // A CertType of Other is refused with BadRequest.
            Send(HttpStatusCode.BadRequest, HttpMethod.Put, "api/backup/Groups/" + id + "/cert?CertType=Other", pem);
            // After the delete the certificate reads as NotFound again.
            Send(HttpStatusCode.OK, HttpMethod.Delete, "api/backup/Groups/" + id + "/cert");
            Send(HttpStatusCode.NotFound, HttpMethod.Get, "api/backup/Groups/" + id + "/cert");
        }

        [Fact]
        public void AnAgentsModuleUpdateNeedsABodyAndAKnownAccount()
        {
            // The account id in the path is first checked as a GUID, then against existing
            // accounts.
            Assert.Contains("Account ID must be a valid GUID", Send(HttpStatusCode.BadRequest, HttpMethod.Post, "api/agent/accounts/not-a-guid/Updates", new { os = "linux" }).ToString());
            Assert.Contains("Account ID must match an existing account", Send(HttpStatusCode.BadRequest, HttpMethod.Post, "api/agent/accounts/" + Guid.NewGuid() + "/Updates", new { os = "linux" }).ToString());

            // An account's agent asks to install modules; the server holds no module manifests, so none matches.
            var console = new ConsoleClient("https://127.0.0.1:" + server.Port + "/RPC2", "admin", TestSettings.AdminPassword, ConsoleClient.CurrentConsole);
            // Random.Next(10000) gives 0 to 9999, so the port is from 30000 to 39999, which keeps
            // this monitored server apart from ones added by earlier runs.
            int port = 30000 + new Random().Next(10000);
            // Registers a storage server at that host and port through the console.
            console.MonitorServer(new CookComputing.XmlRpc.XmlRpcStruct { { "type", (int)Common.Enums.PresetServerType.StorageServer }, { "host", "127.0.0.1" }, { "port", port } });
            string group = Unique("agent group ");
            console.AddGroup(group, "create-key", string.Empty);
            using (var db = new StoragePlatformEntities())
            {
                // Links the group to that server directly in the database, finding the server by
                // address and port.
                db.BackupGroup.Single(g => g.Name == group && !g.Deleted).BackupServerId = db.BackupServer.Single(s => s.IP == "127.0.0.1" && s.Port == port && !s.Deleted).Id;
                db.SaveChanges();
            }
            // The account is created in the group through the console; the returned value is the
            // id used in the path.
            string account = console.CreateAccount(group, "agent", "password", "account-key", 0, null);
            // The known account passes both checks, and the install request ends in NotFound.
            Send(HttpStatusCode.NotFound, HttpMethod.Post, "api/agent/accounts/" + account + "/Updates?install=true", new { os = "linux" });
        }

        // The given SQL Server statements and LIKE on a value, on the MariaDB stand-in.

        private static int AddGroup(string name, GroupType type, int? parentId = null)
        {
            // Adds a group directly in the database and returns its Id.
            using (var db = new StoragePlatformEntities())
            {
                // Without a parent the group goes under the parentless group with the smallest Id.
                var group = db.BackupGroup.Add(new BackupGroups { Name = name, GroupType = (int)type, ParentId = parentId ?? db.BackupGroup.Where(g => g.ParentId == null).Min(g => g.Id), GroupGuid = Guid.NewGuid(), CreatedOn = DateTime.UtcNow });
                db.SaveChanges();
                return group.Id;
            }
        }

        private static BackupGroups ReadGroup(int id)
        {
            using (var db = new StoragePlatformEntities())
            {
                // A fresh context with AsNoTracking reads the row as the server left it.
                return db.BackupGroup.AsNoTracking().Single(g => g.Id == id);
            }
        }

        [Fact]
        public void ANewGroupTakesItsParentsLicencesAndFeaturesAsTheSettingsSay()
        {
            int parent = AddGroup(Unique("inherit "), GroupType.Collection);
            int licence;
            using (var db = new StoragePlatformEntities())
            {
                // The licence number is from 100000 to 899999 and the feature takes the next one,
                // which makes a clash with existing rows unlikely.
                var nr = new Random().Next(100000, 900000);
                var plugin = db.Plugin.Add(new Features { Description = "test licence", ShortName = Unique("lic"), LicenceNr = nr, IsPlugin = true });
                var feature = db.Plugin.Add(new Features { Description = "test feature", ShortName = Unique("feat"), LicenceNr = nr + 1, IsFeature = true });
                // A collection's groups take their accounts' storage from its pool.
                var pool = db.StoragePool.Add(new StoragePools { Name = Unique("pool ") });
                db.SaveChanges();
                // The parent collection gets the new pool before the licence and feature are
                // allotted to it.
                db.BackupGroup.Single(g => g.Id == parent).StoragePoolId = pool.Id;
                licence = plugin.Id;
                // Five of the licence and one of the feature are allotted to the parent.
                db.BackupGroupPlugin.Add(new BackupGroupPlugins { BackupGroupId = parent, PluginId = plugin.Id, Allocated = 5 });
                db.BackupGroupPlugin.Add(new BackupGroupPlugins { BackupGroupId = parent, PluginId = feature.Id, Allocated = 1 });
                db.SaveChanges();
            }

            var settings = ASGlobals.Settings;
            // Both global settings are saved so finally can put them back.
            var (licences, features) = (settings.NewGroupInheritLicences, settings.NewGroupInheritFeatures);
            try
            {
                // Licences are inherited and features are not, so the new group must list the
                // licence alone, with the parent's 5.
                settings.NewGroupInheritLicences = true;
                settings.NewGroupInheritFeatures = false;
                // The group is created under the parent through api/Groups.
                var id = (int)Get(Send(HttpStatusCode.Created, HttpMethod.Post, "api/Groups", new { Name = Unique("heir "), ParentId = parent, GroupType = GroupType.Group }), "Id");
                var held = Assert.Single((JArray)Send(HttpStatusCode.OK, HttpMethod.Get, "api/backup/Groups/" + id + "/licences"));
                // The licence's Id comes back as a string, so it is compared with
                // licence.ToString().
                Assert.Equal((licence.ToString(), 5), ((string)Get(held, "Id"), (int)Get(held, "Allocated")));
            }
            finally
            {
                (settings.NewGroupInheritLicences, settings.NewGroupInheritFeatures) = (licences, features);
            }
        }

        [Fact]
        public void APatchRenamesAGroup()
        {
            string name = Unique("rename ");
            int id = AddGroup(name, GroupType.Group);
            // The PATCH carries only the changed field and answers NoContent.
            Send(HttpStatusCode.NoContent, HttpMethod.Patch, "api/Groups?groupId=" + id, new { Name = name + " renamed" });
            Assert.Equal(name + " renamed", ReadGroup(id).Name);
        }

        [Fact]
        public void APatchMovesAGroupIntoAnotherCollection()
        {
            int from = AddGroup(Unique("from "), GroupType.Collection);
            int to = AddGroup(Unique("to "), GroupType.Collection);
            int id = AddGroup(Unique("moving "), GroupType.Group, from);
            // A PATCH with only ParentId moves the group from one collection to the other.
            Send(HttpStatusCode.NoContent, HttpMethod.Patch, "api/Groups?groupId=" + id, new { ParentId = to });
            Assert.Equal(to, ReadGroup(id).ParentId);
        }

        [Fact]
        public void AGroupIsNotMovedIntoItselfOrBelowItNorRenamedToASiblingsNameAndTheNextWritesAreServed()
        {
            int above = AddGroup(Unique("above "), GroupType.Collection);
            string below = Unique("below "), taken = Unique("taken ");
            int belowId = AddGroup(below, GroupType.Collection, above);
            AddGroup(taken, GroupType.Group, above);
            // The parent of above, which must stay the same after the refused changes.
            var root = ReadGroup(above).ParentId;
            // The rename runs before the move, under the old parent, where a sibling holds the name.
            foreach (var (id, change, refusal) in new (int, object, string)[] { (above, new { ParentId = above }, "A group cannot be moved into itself or a group below it"),
                (above, new { ParentId = belowId }, "A group cannot be moved into itself or a group below it"), (belowId, new { Name = taken, ParentId = root }, "A group with the name " + taken + " already exists") })
            {
                // Each refusal is a BadRequest whose text names the reason: above into itself,
                // above under its own child, and below renamed to its sibling's name while being
                // moved to the root.
                Assert.Contains(refusal, Send(HttpStatusCode.BadRequest, HttpMethod.Patch, "api/Groups?groupId=" + id, change).ToString());
                // The next write under the group: no transaction of the refused change is left on a pooled connection.
                AddGroup(Unique("beside "), GroupType.Group, above);
            }
            // Nothing moved or renamed: above keeps its parent, and below stays under above with
            // its old name.
            Assert.Equal((root, above, below), (ReadGroup(above).ParentId, ReadGroup(belowId).ParentId, ReadGroup(belowId).Name));
            // A valid rename of above is still served after the refusals.
            Send(HttpStatusCode.NoContent, HttpMethod.Patch, "api/Groups?groupId=" + above, new { Name = Unique("above ") });
        }

        [Fact]
        public void AnODataFilterFindsTheNamesThatStartEndOrContainAValueWithItsWildcardsAsText()
        {
            // The value's _ and % are characters of the name, not LIKE's wildcards: the X of the second name is no _.
            string prefix = Unique("like");
            // The prefix without "like", that is its eight random characters; for "like1a2b3c4d"
            // it is "1a2b3c4d", and its Substring(2) is "2b3c4d".
            string mark = prefix.Substring(4);
            // wanted holds a literal underscore and percent; the other name has X where the
            // underscore is, which a wildcard _ would also match.
            string wanted = prefix + "_a%b";
            AddGroup(wanted, GroupType.Group);
            AddGroup(prefix + "Xa%b", GroupType.Group);

            // The filter is URI-escaped so quotes, %, _ and parentheses reach the OData parser
            // intact, and the reply's value array is reduced to names.
            string[] Names(string filter) => ((JArray)Send(HttpStatusCode.OK, HttpMethod.Get, "api/odata/Groups?$select=Name&$filter=" + Uri.EscapeDataString(filter))["value"]).Select(g => (string)Get(g, "Name")).ToArray();
            // startswith with prefix_ would match both names if _ were a wildcard; only wanted is
            // returned.
            Assert.Equal(new[] { wanted }, Names("startswith(Name,'" + prefix + "_')"));
            Assert.Equal(new[] { wanted }, Names("endswith(Name,'" + mark + "_a%b')"));
            Assert.Equal(new[] { wanted }, Names("contains(Name,'" + mark.Substring(2) + "_a%')"));
        }

        [Fact]
        public void TheSearchPortalNeedsItsSettingASessionAndTheGroup()
        {
            // SearchPortalUrl is a global setting, saved here and restored in finally.
            var saved = ASGlobals.Settings.SearchPortalUrl;
            try
            {
                ASGlobals.Settings.SearchPortalUrl = null;
                var unset = Answer(server.AsAdmin(HttpMethod.Post, "api/webapps/search"));
                // With no setting the reply is 500 and the reason phrase says so, before any
                // session is needed.
                Assert.Equal((HttpStatusCode.InternalServerError, "SearchPortalUrl setting has not been configured"), (unset.Status, unset.Reason));

                ASGlobals.Settings.SearchPortalUrl = "https://portal.example";
                // A rolling session is opened as admin, with JSON asked for so its Session value
                // can be read.
                var open = server.AsAdmin(HttpMethod.Post, "api/sessions?type=rolling");
                open.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                var session = (string)Get(JToken.Parse(Answer(open).Text), "Session");
                var request = server.AsAdmin(HttpMethod.Post, "api/webapps/search");
                // The session goes in a Session header; with the setting and session in place,
                // only groupName is missing, and that is reported with BadRequest.
                request.Headers.Add("Session", session);
                var noGroup = Answer(request);
                Assert.Equal((HttpStatusCode.BadRequest, "Supply a 'groupName' query parameter"), (noGroup.Status, noGroup.Reason));
            }
            finally
            {
                ASGlobals.Settings.SearchPortalUrl = saved;
            }
        }
    }
}
