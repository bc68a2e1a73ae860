/*
 * Starts one account server on a free loopback port over HTTPS and drives its routes the way a
 * client would, checking status codes, messages and JSON bodies. AccountServerHost fills in the
 * settings, writes a self-signed certificate, resolves the manager and then the listeners from the
 * service container, starts them in that order, and hands out a single HttpClient. The test class
 * receives that host through its constructor under the shared test collection, and every test
 * calls the server through Send or a hand-built request, blocking on each call. Because the server
 * and its database are shared by all tests, created names carry a fresh GUID so rows from
 * different tests never collide.
 */
using System;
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
using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.AccountServer.Tests;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;

using Microsoft.Extensions.DependencyInjection;

using Newtonsoft.Json.Linq;

using Renvinex.Utilities.Settings;

using Xunit;

using HttpMethod = System.Net.Http.HttpMethod;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Tests
{
    /// <summary>
    /// The account server behind its activation check: the server manager and the listeners come from the program's
    /// own container (AddAccountServerServices), as AccountServerService.InitServerManager and InitIncomingComms create
    /// them once a key is set (the outgoing proxies registered first, as InitOutgoingComms does), on a free loopback port with a certificate of its own in the settings folder. One server
    /// for the run: the program registers its authenticators once per process.
    /// </summary>
    public sealed class AccountServerHost : DatabaseTestBase, IDisposable
    {
        /// <summary>
        /// Kept only so Dispose can release the container after the scope that was created from it.
        /// </summary>
        private readonly ServiceProvider container;
        /// <summary>
        /// The scope owns the manager and the listeners resolved below, so it has to stay alive for
        /// the whole run.
        /// </summary>
        private readonly IServiceScope scope;
        private readonly ASManager manager;
        private readonly ASCommsManager comms;

        public AccountServerHost()
        {
            FirstStart();
            TestSettings.Use();
            Port = TestSettings.FreePort();
            var settings = ASGlobals.Settings;
            // The flag is raised only around the admin password write and lowered again straight
            // after, so the other settings below are written with it closed.
            settings.AllowProtectedSet = true;
            settings.AdminPass = TestSettings.AdminPassword;
            settings.AllowProtectedSet = false;
            // The listener uses the port picked just above, and the client's base address is built
            // from that same value further down.
            settings.PublicPort = Port;
            settings.PublicIp = new System.Collections.Generic.List<string> { "127.0.0.1" };
            // The certificate file has to exist before the container is built and the manager
            // started, and the key is kept so the server-keys test can sign with it.
            ServerKey = WriteServerCertificate();
            ASProxyFactory.RegisterProxyFactory();

            var services = new ServiceCollection();
            services.AddAccountServerServices();
            container = services.BuildServiceProvider();
            scope = container.CreateScope();
            // The connection string is set on the scope's database manager before the server
            // manager is resolved, so the manager is only started after it.
            scope.ServiceProvider.GetRequiredService<IDBManager>().SetEntitiesConnectionString();
            manager = scope.ServiceProvider.GetRequiredService<ASManager>();
            // If the start fails, the fixture constructor throws, and every test in the collection
            // then fails at setup.
            Assert.Equal(StartupError.OK, manager.Start());
            comms = scope.ServiceProvider.GetRequiredService<ASCommsManager>();
            // The listeners start only after the manager has reported OK, and Dispose stops them
            // in the reverse order.
            comms.Start();

            Client = new HttpClient(new HttpClientHandler { UseCookies = false, ServerCertificateCustomValidationCallback = (m, c, ch, e) => true })
            {
                BaseAddress = new Uri("https://127.0.0.1:" + Port + "/")
            };
        }

        public ushort Port { get; }

        public HttpClient Client { get; }

        /// <summary>The private key of the server's certificate.</summary>
        public RSA ServerKey { get; }

        /// <summary>A self-signed certificate where the settings name the server's (Server.pfx, no password).</summary>
        private static RSA WriteServerCertificate()
        {
            Globals.ServerCertificate = null;
            var file = Path.Combine(SettingsManager.SettingsFolder, ASGlobals.Settings.ServerCertFile);
            // The key is not disposed here because it is returned as ServerKey and is still needed
            // after the certificate object is released.
            var rsa = RSA.Create(2048);
            {
                var request = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                // The validity runs from one day before now to thirty days after, so the
                // certificate is already valid when the server loads it.
                using (var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30)))
                {
                    File.WriteAllBytes(file, certificate.Export(X509ContentType.Pkcs12, string.Empty));
                }
            }
            return rsa;
        }

        /// <summary>A request with the admin user's Basic credentials (admin requests need the TLS connection).</summary>
        public HttpRequestMessage AsAdmin(HttpMethod method, string path, string body = null)
        {
            var request = new HttpRequestMessage(method, path);
            // Basic credentials are the UTF-8 bytes of "admin:" followed by the password, encoded
            // in Base64; with a password of "pw" the header value would be "YWRtaW46cHc=".
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:" + TestSettings.AdminPassword)));
            // When the body is null the request has no content at all, which is what the GET and
            // DELETE calls rely on.
            if (body != null)
            {
                request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            }
            return request;
        }

        /// <summary>
        /// Teardown runs in reverse: the client goes first, then the listeners before the manager,
        /// and the scope before the container that created it.
        /// </summary>
        public void Dispose()
        {
            Client.Dispose();
            comms.Stop();
            manager.Stop();
            scope.Dispose();
            container.Dispose();
        }
    }

    /// <summary>The jobs of the running server, called over HTTPS as a client of the program calls them.</summary>
    [Collection(TestSettings.Collection)]
    public class AccountServerListenerTests
    {
        private readonly AccountServerHost server;
        private readonly HttpClient client;

        public AccountServerListenerTests(AccountServerHost server)
        {
            this.server = server;
            client = server.Client;
        }

        private HttpRequestMessage AsAdmin(HttpMethod method, string path, string body = null) => server.AsAdmin(method, path, body);

        /// <summary>
        /// Serializes any body object to JSON, sends it with the admin's credentials, and asserts
        /// the status. The failure message carries the method, the path, the status and the
        /// response text, so a wrong code shows what the server said.
        /// </summary>
        private JToken Send(HttpStatusCode expected, HttpMethod method, string path, object body = null)
        {
            var response = client.SendAsync(AsAdmin(method, path, body == null ? null : JToken.FromObject(body).ToString())).Result;
            var text = response.Content.ReadAsStringAsync().Result;
            Assert.True(expected == response.StatusCode, method + " " + path + ": " + response.StatusCode + " " + text);
            // An empty body gives null, text starting with "{" or "[" is parsed as JSON, and
            // anything else is wrapped as a string JValue. A plain-text id such as 5 therefore
            // comes back as the string "5", and callers can still cast it to int.
            return text.Length == 0 ? null : text.StartsWith("{") || text.StartsWith("[") ? JToken.Parse(text) : new JValue(text);
        }

        /// <summary>A property of a JSON object, in the case the server writes it.</summary>
        private static JToken Get(JToken item, string name) => ((JObject)item).GetValue(name, StringComparison.OrdinalIgnoreCase);

        [Fact]
        public void ItServesHttpsAndItsSwaggerDocumentAndNoPlainHttpOnThatPort()
        {
            // The admin credentials are sent even for the API description, so this request passes
            // through the same authentication as every other call.
            var response = client.SendAsync(AsAdmin(HttpMethod.Get, "api/swagger/v1/swagger.json")).Result;

            Assert.True(HttpStatusCode.OK == response.StatusCode, response.ReasonPhrase + " " + response.Content.ReadAsStringAsync().Result);
            // Only the two route paths are checked, and the lookup ignores case.
            var paths = (JObject)JObject.Parse(response.Content.ReadAsStringAsync().Result)["paths"];
            Assert.NotNull(paths.Property("/api/access/Signup", StringComparison.OrdinalIgnoreCase));
            Assert.NotNull(paths.Property("/api/storage/Pools", StringComparison.OrdinalIgnoreCase));

            using (var plain = new HttpClient())
            {
                // ThrowsAny is used because .Result wraps the failure in an AggregateException,
                // and any exception shows that plain HTTP is not served on the TLS port.
                Assert.ThrowsAny<Exception>(() => plain.GetAsync("http://127.0.0.1:" + server.Port + "/api/swagger/v1/swagger.json").Result);
            }
        }

        [Fact]
        public void TheSystemHandlerAnswersAnAdministratorAndRefusesAWrongPassword()
        {
            var response = client.SendAsync(AsAdmin(HttpMethod.Get, "api/system/info")).Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // Only the presence of Capabilities is checked; its content is not.
            Assert.NotNull(JObject.Parse(response.Content.ReadAsStringAsync().Result)["Capabilities"]);

            var wrong = new HttpRequestMessage(HttpMethod.Get, "api/system/info");
            wrong.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:wrong")));
            // The same user name with a wrong password must give 401, not the 200 above.
            Assert.Equal(HttpStatusCode.Unauthorized, client.SendAsync(wrong).Result.StatusCode);
        }

        [Fact]
        public void AServerSettingIsAddedAndMovedToAnotherServerType()
        {
            // Format "N" yields 32 hex digits with no hyphens, which keeps the name unique across
            // runs against the shared database.
            var name = "setting " + Guid.NewGuid().ToString("N");
            // Created with server type 1; the update below moves it to 2.
            Send(HttpStatusCode.Created, HttpMethod.Post, "api/system/serversettings", new { Name = name, ServerTypeId = 1, XML = "<Settings />" });
            // Re-reads the full list on each call. Single fails if the name is missing or appears
            // more than once, so it also checks that the insert made exactly one row.
            Func<JToken> setting = () =>
            {
                var list = AsAdmin(HttpMethod.Get, "api/system/serversettings");
                // The JSON Accept header is set here by hand, because this listing is read
                // directly and not through Send.
                list.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                return JArray.Parse(client.SendAsync(list).Result.Content.ReadAsStringAsync().Result).Single(s => (string)Get(s, "Name") == name);
            };

            // The update carries the Id that was read back, because the create call's response
            // body is not used to find the row.
            Send(HttpStatusCode.NoContent, HttpMethod.Put, "api/system/serversettings", new { Id = (int)Get(setting(), "Id"), Name = name, ServerTypeId = 2, XML = "<Settings />" });
            Assert.Equal(2, (int)Get(setting(), "ServerTypeId"));
        }

        [Fact]
        public void AStoragePoolIsCreatedInARegionReadChangedAndDeletedAndANameIsTakenOnce()
        {
            var name = "pool " + Guid.NewGuid().ToString("N");
            // A region is created first so the pool can be placed in it by the Id returned from
            // the server.
            var region = Send(HttpStatusCode.Created, HttpMethod.Post, "api/storage/Regions", new { Name = "region " + name });
            var pool = Send(HttpStatusCode.Created, HttpMethod.Post, "api/storage/Pools", new { Name = name, RegionId = (int)Get(region, "Id") });
            var id = (int)Get(pool, "Id");

            Assert.Equal(name, (string)Get(Send(HttpStatusCode.OK, HttpMethod.Get, "api/storage/Pools/" + id), "Name"));
            // The same name is sent again without a region and must give 400, which shows that a
            // pool name can be taken only once.
            Send(HttpStatusCode.BadRequest, HttpMethod.Post, "api/storage/Pools", new { Name = name });
            Send(HttpStatusCode.NoContent, HttpMethod.Put, "api/storage/Pools/" + id, new { Id = id, Name = name + " renamed", RegionId = (int)Get(region, "Id") });
            Assert.Equal(name + " renamed", (string)Get(Send(HttpStatusCode.OK, HttpMethod.Get, "api/storage/Pools/" + id), "Name"));
            // The delete answers 200 rather than 204, and the read that follows must then give
            // 404.
            Send(HttpStatusCode.OK, HttpMethod.Delete, "api/storage/Pools/" + id);
            Send(HttpStatusCode.NotFound, HttpMethod.Get, "api/storage/Pools/" + id);
        }

        [Fact]
        public void TheODataFeedsFilterAndSelect()
        {
            // The filter combines the root name with a null parent. Assert.Single fails if none or
            // several groups match, and $select should limit the returned item to two properties.
            var root = Assert.Single((JArray)Send(HttpStatusCode.OK, HttpMethod.Get, "api/odata/Groups?$filter=Name eq '" + ASGlobals.ROOT_GROUP_NAME + "' and ParentId eq null&$select=Id,Name")["value"]);
            // The property names are sorted before comparing, so the order the server writes them
            // in does not matter.
            Assert.Equal(new[] { "Id", "Name" }, ((JObject)root).Properties().Select(p => p.Name).OrderBy(n => n));
            // An id of -1 matches nothing and must still give 200 with an empty value array, not
            // 404.
            Assert.Empty((JArray)Send(HttpStatusCode.OK, HttpMethod.Get, "api/odata/Groups?$filter=Id eq -1")["value"]);
        }

        [Fact]
        public void TimeZonesAreListed()
        {
            // Only checks that the TimeZones array has at least one entry.
            Assert.NotEmpty((JArray)Get(Send(HttpStatusCode.OK, HttpMethod.Get, "api/timezone"), "TimeZones"));
        }

        [Fact]
        public void AConsoleUserIsCreatedSignsInAndIsRemovedAndAShortPasswordIsRefused()
        {
            // "user" plus 12 hex digits makes a 16-character name.
            var name = "user" + Guid.NewGuid().ToString("N").Substring(0, 12);
            const string password = "Long enough 1!";
            // The short password is refused before any user is created, so the name is still free
            // for the create call on the next line.
            Send(HttpStatusCode.BadRequest, HttpMethod.Post, "api/access/Users", new { Name = name, Password = "short" });
            var user = Send(HttpStatusCode.Created, HttpMethod.Post, "api/access/Users", new { Name = name, Password = password, EmailAddress = name + "@example.com" });
            var id = (int)Get(user, "Id");
            Assert.Equal(name, (string)Get(Send(HttpStatusCode.OK, HttpMethod.Get, "api/access/Users/" + id), "Name"));

            // The new user signs in with its password; it holds no administrator role.
            var asUser = new HttpRequestMessage(HttpMethod.Get, "api/timezone");
            asUser.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(name + ":" + password)));
            // 403 and not 401 shows that the credentials were accepted and only the role was
            // missing.
            Assert.Equal(HttpStatusCode.Forbidden, client.SendAsync(asUser).Result.StatusCode);

            // The delete answers 200, and the read that follows must give 404.
            Send(HttpStatusCode.OK, HttpMethod.Delete, "api/access/Users/" + id);
            Send(HttpStatusCode.NotFound, HttpMethod.Get, "api/access/Users/" + id);
        }

        [Fact]
        public void ANewGroupNeedsAPoolWhereTheRootHasNoneAndTheGroupsAreReadFromTheRoot()
        {
            // With more than one pool and none named by the group or its parent (the root), no pool is chosen.
            Send(HttpStatusCode.Created, HttpMethod.Post, "api/storage/Pools", new { Name = "pool " + Guid.NewGuid().ToString("N") });
            // A second pool makes sure there is more than one pool, whatever pools earlier tests
            // left behind.
            Send(HttpStatusCode.Created, HttpMethod.Post, "api/storage/Pools", new { Name = "pool " + Guid.NewGuid().ToString("N") });
            var refused = Send(HttpStatusCode.BadRequest, HttpMethod.Post, "api/Groups", new { Name = "group " + Guid.NewGuid().ToString("N"), GroupType = (int)GroupType.Group });
            // The reason sits under ModelState, keyed by the StoragePoolId field, as an array of
            // messages whose first entry is compared.
            Assert.Equal("The Root Collection must have either a Storage Pool or Backup Server assigned for Account allocation", (string)Get(Get(refused, "ModelState"), "StoragePoolId")[0]);

            // The same root is found by id through the backup groups route, where it must carry
            // the root group name.
            Assert.Equal(ASGlobals.ROOT_GROUP_NAME, (string)Get(Send(HttpStatusCode.OK, HttpMethod.Get, "api/backup/Groups/" + RootGroupId()), "Name"));
            // A large id taken as one that does not exist must give 404.
            Send(HttpStatusCode.NotFound, HttpMethod.Get, "api/backup/Groups/987654321");
        }

        [Fact]
        public void ReportsAreListedAndAnUnknownTaskIsNotFound()
        {
            Assert.IsType<JArray>(Send(HttpStatusCode.OK, HttpMethod.Get, "api/report/Reports"));
            // A random GUID stands for a task that does not exist.
            Send(HttpStatusCode.NotFound, HttpMethod.Get, "api/task/Queue/" + Guid.NewGuid());
        }

        [Fact]
        public void TheServerHandlerHandsOutTheKeysOnlyWithTheServersSignatureAndWantsAnAccountGuid()
        {
            Send(HttpStatusCode.Unauthorized, HttpMethod.Get, "sys/server/keys");

            // The Pragma header holds the server's GUID signed with the key of its certificate.
            var guid = Encoding.UTF8.GetBytes(ASGlobals.Settings.ServerGuid);
            var signed = AsAdmin(HttpMethod.Get, "sys/server/keys");
            // The value is the Base64 of the GUID bytes, a colon, then the Base64 of an SHA-256
            // PKCS#1 signature over the same bytes made with the key of the certificate written at
            // startup.
            signed.Headers.TryAddWithoutValidation("Pragma", Convert.ToBase64String(guid) + ":" + Convert.ToBase64String(server.ServerKey.SignData(guid, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)));
            Assert.Equal(HttpStatusCode.OK, client.SendAsync(signed).Result.StatusCode);

            // This route answers in plain text, so Send returns the message as a string JValue and
            // the cast gives the text itself.
            Assert.Equal("A valid account Guid was not supplied", (string)Send(HttpStatusCode.BadRequest, HttpMethod.Delete, "sys/server/key/not-a-guid"));
        }

        [Fact]
        public void TheGroupLimitHandlerRefusesAGroupIdThatIsNoNumber()
        {
            // The body 10 is sent as the JSON number 10, and the refusal comes from the path
            // segment "none", which is not a number.
            Assert.Equal("Please provide a valid Group or Collection Id", (string)Send(HttpStatusCode.BadRequest, HttpMethod.Patch, "api/groups/limit/none", 10));
        }

        /// <summary>
        /// The root is the single group in the listing whose ParentId is JSON null. Single fails if
        /// there is none or more than one.
        /// </summary>
        private int RootGroupId() => (int)Get(((JArray)Send(HttpStatusCode.OK, HttpMethod.Get, "api/backup/Groups")).Single(g => Get(g, "ParentId").Type == JTokenType.Null), "Id");

        [Fact]
        public void ASalesforceEnvironmentIsRecordedReadAndDeleted()
        {
            var organization = "org " + Guid.NewGuid().ToString("N");
            // The create call returns the bare id as text, which Send wraps as a string and the
            // int cast converts.
            var id = (int)Send(HttpStatusCode.Created, HttpMethod.Post, "api/salesforce/Environments", new { BackupGroupId = RootGroupId(), OrganizationId = organization, EnvironmentType = 1 });

            var environment = Send(HttpStatusCode.OK, HttpMethod.Get, "api/salesforce/Environments/" + id);
            Assert.Equal(organization, (string)Get(environment, "OrganizationId"));
            Assert.Equal(1, (int)Get(environment, "EnvironmentType"));
            // An id 1000 above the new one is taken as one that does not exist.
            Send(HttpStatusCode.NotFound, HttpMethod.Get, "api/salesforce/Environments/" + (id + 1000));
            Send(HttpStatusCode.OK, HttpMethod.Delete, "api/salesforce/Environments/" + id);
        }

        [Fact]
        public void AGroupFieldIsWrittenThenOverwrittenAndRead()
        {
            var root = RootGroupId();
            var field = "field" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // The same field name is written twice with different values.
            Send(HttpStatusCode.OK, HttpMethod.Put, "api/backup/Groups/GroupFields", new { BackupGroupId = root, FieldName = field, FieldValue = "one" });
            Send(HttpStatusCode.OK, HttpMethod.Put, "api/backup/Groups/GroupFields", new { BackupGroupId = root, FieldName = field, FieldValue = "two" });

            var fields = (JArray)Send(HttpStatusCode.OK, HttpMethod.Get, "api/backup/Groups/" + root + "/GroupFields");
            // Assert.Single shows that the second write replaced the first instead of adding a
            // row, and the value read back is the later one.
            Assert.Equal("two", (string)Get(Assert.Single(fields, f => (string)Get(f, "FieldName") == field), "FieldValue"));
        }

        [Fact]
        public void APoolWithoutAPasswordOfItsOwnTakesTheAdminPasswordInItsChallenge()
        {
            // The pool is created with no password of its own.
            var pool = (int)Get(Send(HttpStatusCode.Created, HttpMethod.Post, "api/storage/Pools", new { Name = "pool " + Guid.NewGuid().ToString("N") }), "Id");
            var challenge = "api/storage/Pools/" + pool + "/password/challenge";

            // The admin password passes the challenge, which shows that a pool without its own
            // password falls back to it.
            Send(HttpStatusCode.OK, HttpMethod.Put, challenge, new { CurrentPassword = TestSettings.AdminPassword });
            Assert.Equal("Current password does not match the existing password.", (string)Get(Send(HttpStatusCode.BadRequest, HttpMethod.Put, challenge, new { CurrentPassword = "wrong" }), "Message"));
            // A password of only a space counts as empty and gets its own message, separate from
            // the mismatch message above.
            Assert.Equal("Current password cannot be empty.", (string)Get(Send(HttpStatusCode.BadRequest, HttpMethod.Put, challenge, new { CurrentPassword = " " }), "Message"));
        }

        [Fact]
        public void StorageServersAreListedAndAServerIsLookedUpByIdOrGuid()
        {
            Assert.IsType<JArray>(Send(HttpStatusCode.OK, HttpMethod.Get, "api/storage/Servers"));
            // The lookup accepts a GUID, a number or any other text. All three unknown forms give
            // 404, and text that is neither a GUID nor a number is not turned into 400.
            Send(HttpStatusCode.NotFound, HttpMethod.Get, "api/storage/Servers/" + Guid.NewGuid());
            Send(HttpStatusCode.NotFound, HttpMethod.Get, "api/storage/Servers/987654321");
            Send(HttpStatusCode.NotFound, HttpMethod.Get, "api/storage/Servers/neither");
        }

        [Fact]
        public void AGroupAdminReadsTheStorageServersOfItsGroup()
        {
            var name = "groupadmin" + Guid.NewGuid().ToString("N").Substring(0, 12);
            const string password = "Long enough 1!";
            var pool = (int)Get(Send(HttpStatusCode.Created, HttpMethod.Post, "api/storage/Pools", new { Name = "pool " + Guid.NewGuid().ToString("N") }), "Id");
            // The collection is tied to the new pool so that it has a pool for account allocation.
            var collection = (int)Get(Send(HttpStatusCode.Created, HttpMethod.Post, "api/Groups", new { Name = "collection " + Guid.NewGuid().ToString("N"), GroupType = (int)GroupType.Collection, StoragePoolId = pool }), "Id");
            // Admin set to true together with AdminBackupGroupId makes the user an administrator
            // of that collection only.
            Send(HttpStatusCode.Created, HttpMethod.Post, "api/access/Users", new { Name = name, Password = password, EmailAddress = name + "@example.com", Admin = true, AdminBackupGroupId = collection });

            var asGroupAdmin = new HttpRequestMessage(HttpMethod.Get, "api/odata/StorageServers");
            asGroupAdmin.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(name + ":" + password)));
            var response = client.SendAsync(asGroupAdmin).Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // Only the shape of the reply is checked, an OData value array, not which servers it
            // lists.
            Assert.IsType<JArray>(JObject.Parse(response.Content.ReadAsStringAsync().Result)["value"]);
        }

        [Fact]
        public void TheAvailabilityOfASignupNameIsCheckedOnlyWithAllItsParametersAndAVerifiedPasscode()
        {
            // Sends the query with no credentials at all. A Bearer header holding the transaction
            // id is added only when one is given.
            Func<string, string, HttpResponseMessage> ask = (query, transaction) =>
            {
                var request = new HttpRequestMessage(HttpMethod.Get, "api/access/Availability?" + query);
                if (transaction != null)
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", transaction);
                }
                return client.SendAsync(request).Result;
            };
            // Asserts 400 and returns the Message field of the JSON error body.
            Func<HttpResponseMessage, string> message = response =>
            {
                Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
                return (string)Get(JToken.Parse(response.Content.ReadAsStringAsync().Result), "Message");
            };

            // The name is checked before the transaction, so a request missing both reports the
            // name.
            Assert.Equal("The 'name' parameter is required", message(ask("baseUrl=https://x.example&token=t", null)));
            Assert.Equal("One-time password transaction ID is required", message(ask("name=tenant&baseUrl=https://x.example&token=t", null)));
            // A well-formed but random GUID is refused as not valid, which is a different message
            // from the one for a missing id.
            Assert.Equal("One-time password transaction ID is not valid", message(ask("name=tenant&baseUrl=https://x.example&token=t", Guid.NewGuid().ToString())));
        }

        [Fact]
        public void AKubernetesBackupSetIsRecordedForItsClusterAndAnUnknownGroupIsRefused()
        {
            var installation = Guid.NewGuid();
            var cluster = new { InstallationId = installation, Name = "cluster " + installation };
            // A group id taken as one that does not exist must be refused before any set or
            // cluster is recorded.
            Assert.Equal("Group ID must match an existing group", (string)Get(Send(HttpStatusCode.BadRequest, HttpMethod.Post, "api/kubernetes/BackupSets", new { BackupGroupId = 987654321, Cluster = cluster }), "Message"));

            // Both sets are posted with the same installation id, so the server has to match them
            // to one cluster instead of making two.
            var first = (int)Send(HttpStatusCode.Created, HttpMethod.Post, "api/kubernetes/BackupSets", new { BackupGroupId = RootGroupId(), Cluster = cluster });
            var second = (int)Send(HttpStatusCode.Created, HttpMethod.Post, "api/kubernetes/BackupSets", new { BackupGroupId = RootGroupId(), Cluster = cluster });

            // Both sets belong to the one cluster of that installation.
            var one = Get(Send(HttpStatusCode.OK, HttpMethod.Get, "api/kubernetes/BackupSets/" + first), "Cluster");
            var two = Get(Send(HttpStatusCode.OK, HttpMethod.Get, "api/kubernetes/BackupSets/" + second), "Cluster");
            Assert.Equal(installation, (Guid)Get(one, "InstallationId"));
            // Equal cluster ids for the two sets show that the cluster was matched and not
            // duplicated.
            Assert.Equal((int)Get(one, "Id"), (int)Get(two, "Id"));
        }

        [Fact]
        public void AClusterIsDeletedWithItsLastBackupSetAndTakenUpAgainByANewOne()
        {
            var installation = Guid.NewGuid();
            var cluster = new { InstallationId = installation, Name = "cluster " + installation };
            var first = (int)Send(HttpStatusCode.Created, HttpMethod.Post, "api/kubernetes/BackupSets", new { BackupGroupId = RootGroupId(), Cluster = cluster });
            var second = (int)Send(HttpStatusCode.Created, HttpMethod.Post, "api/kubernetes/BackupSets", new { BackupGroupId = RootGroupId(), Cluster = cluster });

            // Both sets of the cluster are deleted, so the cluster is left with none.
            Send(HttpStatusCode.OK, HttpMethod.Delete, "api/kubernetes/BackupSets/" + first);
            Send(HttpStatusCode.OK, HttpMethod.Delete, "api/kubernetes/BackupSets/" + second);
            // After its last set is deleted, that set can still be read with 200, and its cluster
            // shows Deleted as true.
            Assert.True((bool)Get(Get(Send(HttpStatusCode.OK, HttpMethod.Get, "api/kubernetes/BackupSets/" + second), "Cluster"), "Deleted"));

            // A new set for the same installation takes the cluster up again, so its Deleted flag
            // is false once more.
            var third = (int)Send(HttpStatusCode.Created, HttpMethod.Post, "api/kubernetes/BackupSets", new { BackupGroupId = RootGroupId(), Cluster = cluster });
            Assert.False((bool)Get(Get(Send(HttpStatusCode.OK, HttpMethod.Get, "api/kubernetes/BackupSets/" + third), "Cluster"), "Deleted"));
        }

        [Fact]
        public void ASignupPasscodeIsMailedAndVerifiedAndAnEmptyOrWrongRequestIsRefused()
        {
            // An empty body is refused with its own message before anything is mailed.
            var empty = new HttpRequestMessage(HttpMethod.Post, "auth/Challenge") { Content = new StringContent(string.Empty, Encoding.UTF8, "application/json") };
            var refused = client.SendAsync(empty).Result;
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            Assert.Equal("POST BODY is required", (string)Get(JToken.Parse(refused.Content.ReadAsStringAsync().Result), "Message"));

            // The sink is a local mail listener, and the settings below point the server's
            // outgoing mail at its port with no login.
            using (var mailbox = new SmtpSink())
            {
                ASGlobals.Settings.SMTPSettings = "Host=127.0.0.1,Port=" + mailbox.Port + ",LoginType=NONE";
                ASGlobals.Settings.NotifyFromAddress = "accountserver@example.com";
                var ask = new HttpRequestMessage(HttpMethod.Post, "auth/Challenge")
                {
                    Content = new StringContent("{\"email_address\":\"new.tenant@example.com\",\"delivery_type\":1,\"tx_purpose\":1}", Encoding.UTF8, "application/json")
                };
                var answer = client.SendAsync(ask).Result;
                Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
                // The tx_id from this answer is the Bearer value for the Validate calls below.
                var transaction = (string)Get(JToken.Parse(answer.Content.ReadAsStringAsync().Result), "tx_id");

                // Waits up to 20 seconds for the mail, and the NotNull check fails the test if
                // nothing arrives in that time.
                var mail = mailbox.Next(TimeSpan.FromSeconds(20));
                Assert.NotNull(mail);
                Assert.Contains("new.tenant@example.com", mail);
                // Takes the word characters between "passcode is " and the next period. If the
                // text does not match, the group is empty and the assertion below fails.
                var passcode = System.Text.RegularExpressions.Regex.Match(mail, @"passcode is (\w+)\.").Groups[1].Value;
                Assert.NotEmpty(passcode);

                Func<string, HttpResponseMessage> verify = code =>
                {
                    var request = new HttpRequestMessage(HttpMethod.Post, "auth/Validate")
                    {
                        Content = new StringContent(new JObject { ["token"] = code, ["tx_purpose"] = 1 }.ToString(), Encoding.UTF8, "application/json")
                    };
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", transaction);
                    return client.SendAsync(request).Result;
                };
                // A wrong code is tried first. The right code is then still accepted, so one wrong
                // attempt does not void the transaction.
                Assert.Equal(HttpStatusCode.BadRequest, verify(passcode + "0").StatusCode);
                var verified = verify(passcode);
                Assert.Equal(HttpStatusCode.OK, verified.StatusCode);
                // A successful check returns the same transaction id it was given.
                Assert.Equal(transaction, (string)Get(JToken.Parse(verified.Content.ReadAsStringAsync().Result), "tx_id"));
            }
        }

        [Fact]
        public void TenantsAreListedAndTheClassicAdminMayNotCreateOne()
        {
            // Listing is allowed for the admin, while creating on the next call is not.
            Assert.IsType<JArray>(Send(HttpStatusCode.OK, HttpMethod.Get, "api/access/Tenants"));

            // Only a tenant's owner creates tenants under it; the admin user belongs to no tenant.
            Send(HttpStatusCode.Forbidden, HttpMethod.Post, "api/access/Tenants", new { Name = "tenant", BaseUrl = "https://tenant.example" });
        }

        [Fact]
        public void ASessionIsOpenedForItsTimeAndAnUnknownTypeIsRefused()
        {
            // ttl=5 comes back below as the TimeSpan text "00:05:00", that is five minutes. The
            // lower-case "rolling" is accepted although the error message spells the types with a
            // capital letter.
            var request = AsAdmin(HttpMethod.Post, "api/sessions?type=rolling&ttl=5");
            request.Headers.Accept.ParseAdd("application/json");
            var created = client.SendAsync(request).Result;
            Assert.Equal(HttpStatusCode.Created, created.StatusCode);
            var session = JToken.Parse(created.Content.ReadAsStringAsync().Result);
            Assert.True(Guid.TryParse((string)Get(session, "Session"), out _));
            Assert.Equal("00:05:00", (string)Get(session, "TTL"));

            // An unknown type is refused with 403, and the reason is carried in the status line,
            // not in a body.
            var unknown = client.SendAsync(AsAdmin(HttpMethod.Post, "api/sessions?type=forever")).Result;
            Assert.Equal(HttpStatusCode.Forbidden, unknown.StatusCode);
            Assert.Equal("Session type not defined, valid options are: Fixed, Rolling or OnceOff", unknown.ReasonPhrase);

            // Another user's delete leaves the session to its owner, whose own delete ends it.
            var name = "user" + Guid.NewGuid().ToString("N").Substring(0, 12);
            Send(HttpStatusCode.Created, HttpMethod.Post, "api/access/Users", new { Name = name, Password = "Long enough 1!", EmailAddress = name + "@example.com" });
            var byOther = new HttpRequestMessage(HttpMethod.Delete, "api/sessions/" + (string)Get(session, "Session"));
            byOther.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(name + ":Long enough 1!")));
            // The result of this delete is not checked. Only the Touch that follows shows that the
            // session is still open.
            client.SendAsync(byOther).Wait();
            // Sends only the Session header with no Authorization header. 200 means the session is
            // still active.
            HttpStatusCode Touch()
            {
                var touch = new HttpRequestMessage(HttpMethod.Patch, "api/sessions");
                touch.Headers.Add("Session", (string)Get(session, "Session"));
                return client.SendAsync(touch).Result.StatusCode;
            }
            Assert.Equal(HttpStatusCode.OK, Touch());
            client.SendAsync(AsAdmin(HttpMethod.Delete, "api/sessions/" + (string)Get(session, "Session"))).Wait();
            // The owner's delete ends the session, so the same Touch can no longer get 200.
            Assert.NotEqual(HttpStatusCode.OK, Touch());
        }

        [Fact]
        public void ARetentionPolicyIsSetReadAndRemovedAndAnUnknownTimeZoneIsRefused()
        {
            var retention = "api/backup/Groups/" + RootGroupId() + "/retention";
            // A name that is not a known time zone is refused before anything is stored.
            Assert.Equal("A valid time zone must be specified", (string)Get(Send(HttpStatusCode.BadRequest, HttpMethod.Put, retention, new { TimeZone = "Nowhere/Land" }), "Message"));

            // A zone in region/city form is accepted, and the 204 response has no body, so Send
            // returns null here.
            Send(HttpStatusCode.NoContent, HttpMethod.Put, retention, new { TimeZone = "Europe/London", DailyBackupEnabled = true, DailyBackupCount = 7 });
            var policy = Send(HttpStatusCode.OK, HttpMethod.Get, retention);
            Assert.Equal("Europe/London", (string)Get(policy, "TimeZone"));
            Assert.Equal(7, (int)Get(policy, "DailyBackupCount"));

            // The policy is removed at the end, so the root group does not keep it for later
            // tests.
            Send(HttpStatusCode.NoContent, HttpMethod.Delete, retention);
        }

        [Fact]
        public void TheActivityHandlerReportsTheTaskActivityInEachFormAndNoUnknownOperation()
        {
            // Sends an admin GET with the given Accept value, which decides the format of the
            // reply.
            Func<string, string, HttpResponseMessage> ask = (path, accept) =>
            {
                var request = AsAdmin(HttpMethod.Get, path);
                request.Headers.Accept.ParseAdd(accept);
                return client.SendAsync(request).Result;
            };

            var summary = ask("api/activity", "application/json");
            Assert.Equal(HttpStatusCode.OK, summary.StatusCode);
            // StartsWith is used because the media type is compared only by its leading text.
            Assert.StartsWith("application/json", summary.Content.Headers.ContentType.MediaType);
            // Only the status is checked for the detailed form, not its content.
            var detailed = ask("api/activity?format=detailed", "application/json");
            Assert.Equal(HttpStatusCode.OK, detailed.StatusCode);
            var bare = ask("api/activity", "text/plain");
            Assert.Equal(HttpStatusCode.OK, bare.StatusCode);
            Assert.StartsWith("text/plain", bare.Content.Headers.ContentType.MediaType);
            // A sub-path that is not a known operation gives 404.
            Assert.Equal(HttpStatusCode.NotFound, ask("api/activity/nothing", "application/json").StatusCode);
        }
    }
}
