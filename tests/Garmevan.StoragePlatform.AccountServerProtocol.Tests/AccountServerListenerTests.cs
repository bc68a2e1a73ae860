using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

using Garmevan.StoragePlatform.AccountServer;
using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.AccountServer.Tests;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;

using Microsoft.Extensions.DependencyInjection;

using Newtonsoft.Json.Linq;

using Renvinex.Utilities.Settings;

using Xunit;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Tests
{
    /// <summary>
    /// The account server behind its activation check: the test creates the server manager and the listeners from
    /// the program's own container (AddAccountServerServices), as AccountServerService.InitServerManager and
    /// InitIncomingComms do once a key is set, on a free loopback port with a certificate of its own in the settings
    /// folder, and calls the server's routes over HTTPS.
    /// </summary>
    [Collection(TestSettings.Collection)]
    public class AccountServerListenerTests : DatabaseTestBase, IDisposable
    {
        private readonly ServiceProvider container;
        private readonly IServiceScope scope;
        private readonly ASManager manager;
        private readonly ASCommsManager comms;
        private readonly HttpClient client;
        private readonly ushort port;

        public AccountServerListenerTests()
        {
            FirstStart();
            TestSettings.Use();
            port = TestSettings.FreePort();
            var settings = ASGlobals.Settings;
            settings.AllowProtectedSet = true;
            settings.AdminPass = TestSettings.AdminPassword;
            settings.AllowProtectedSet = false;
            settings.PublicPort = port;
            settings.PublicIp = new System.Collections.Generic.List<string> { "127.0.0.1" };
            WriteServerCertificate();

            container = new ServiceCollection().AddAccountServerServices().BuildServiceProvider();
            scope = container.CreateScope();
            scope.ServiceProvider.GetRequiredService<IDBManager>().SetEntitiesConnectionString();
            manager = scope.ServiceProvider.GetRequiredService<ASManager>();
            Assert.Equal(StartupError.OK, manager.Start());
            comms = scope.ServiceProvider.GetRequiredService<ASCommsManager>();
            comms.Start();

            client = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (m, c, ch, e) => true })
            {
                BaseAddress = new Uri("https://127.0.0.1:" + port + "/")
            };
        }

        /// <summary>A self-signed certificate where the settings name the server's (Server.pfx, no password).</summary>
        private static void WriteServerCertificate()
        {
            Globals.ServerCertificate = null;
            var file = Path.Combine(SettingsManager.SettingsFolder, ASGlobals.Settings.ServerCertFile);
            if (File.Exists(file))
            {
                return;
            }
            using (var rsa = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                using (var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30)))
                {
                    File.WriteAllBytes(file, certificate.Export(X509ContentType.Pkcs12, string.Empty));
                }
            }
        }

        private HttpRequestMessage AsAdmin(HttpMethod method, string path, string body = null)
        {
            var request = new HttpRequestMessage(method, path);
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:" + TestSettings.AdminPassword)));
            if (body != null)
            {
                request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            }
            return request;
        }

        public void Dispose()
        {
            client.Dispose();
            comms.Stop();
            manager.Stop();
            scope.Dispose();
            container.Dispose();
        }

        [Fact]
        public void ItServesHttpsAndItsSwaggerDocumentAndNoPlainHttpOnThatPort()
        {
            var response = client.GetAsync("api/swagger/v1/swagger.json").Result;

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var paths = (JObject)JObject.Parse(response.Content.ReadAsStringAsync().Result)["paths"];
            Assert.NotNull(paths.Property("/api/access/Signup", StringComparison.OrdinalIgnoreCase));
            Assert.NotNull(paths.Property("/api/storage/Pools", StringComparison.OrdinalIgnoreCase));

            using (var plain = new HttpClient())
            {
                Assert.ThrowsAny<Exception>(() => plain.GetAsync("http://127.0.0.1:" + port + "/api/swagger/v1/swagger.json").Result);
            }
        }

        [Fact]
        public void TheSystemHandlerAnswersAnAdministratorAndRefusesAWrongPassword()
        {
            var response = client.SendAsync(AsAdmin(HttpMethod.Get, "api/system/info")).Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.NotNull(JObject.Parse(response.Content.ReadAsStringAsync().Result)["Capabilities"]);

            var wrong = new HttpRequestMessage(HttpMethod.Get, "api/system/info");
            wrong.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:wrong")));
            Assert.Equal(HttpStatusCode.Unauthorized, client.SendAsync(wrong).Result.StatusCode);
        }
    }
}
