/*
 * Brings up the /sys/server routes on the TLS listener and talks to them as a client. The
 * service's helpers are registered as lazies that yield null, and the routes under test work
 * without them. The first test checks the server guid. The second uploads bytes that aren't
 * PKCS#12, which must be rejected, then a real PFX, which must be saved under the settings folder,
 * become Globals.ServerCertificate and be presented on new connections.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Sys.Server;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Garmevan.StoragePlatform.Common.Tests
{
    /// <summary>The servers' system service (/sys/server) as a server routes it: for the admin over TLS only.</summary>
    public class SysServerTests : ListeningServerContext
    {
        private void StartSysServer()
        {
            // Each helper is a Lazy that returns null, which lets CommonServerService be built
            // without any real helper.
            var services = new ServiceCollection()
                .AddTransient(s => new Lazy<ISPSessionManager>(() => null))
                .AddTransient(s => new Lazy<ISPTelemetryHelper>(() => null))
                .AddTransient(s => new Lazy<ISPPasswordHelper>(() => null))
                .AddTransient(s => new Lazy<ISPServersHelper>(() => null))
                .AddTransient(s => new Lazy<ISPServerBackupHelper>(() => null))
                .AddScoped<ICommonServerService, CommonServerService>()
                .AddScoped<CommonServerServiceHandler>();
            StartServer(services);
            // The route is registered through a separate handler built with null, once the
            // listener is running.
            new HttpRouteHandler(null).Register<CommonServerServiceHandler>("/sys/server");
        }

        [Fact]
        public void AdminGetsTheServerGuidAndAWrongPasswordIsRefused()
        {
            StartSysServer();

            using (HttpClient admin = Client(Settings.AdminPass))
            {
                var request = new HttpRequestMessage(System.Net.Http.HttpMethod.Get, BaseUrl + "sys/server/guid");
                request.Headers.Accept.ParseAdd("application/json");
                HttpResponseMessage response = admin.SendAsync(request).GetAwaiter().GetResult();

                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                // The guid comes back as a JSON string, so it is wrapped in double quotes.
                Assert.Equal("\"" + Settings.ServerGuid + "\"", response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            }

            using (HttpClient wrong = Client("not-the-password"))
            {
                Assert.Equal(HttpStatusCode.Unauthorized, wrong.GetAsync(BaseUrl + "sys/server/guid").GetAwaiter().GetResult().StatusCode);
            }
        }

        [Fact]
        public void ReceivedServerPfxIsInstalledAndBytesThatAreNoPkcs12AreRefused()
        {
            StartSysServer();
            string first = Globals.ServerCertificate.Thumbprint;

            // A source's certificate as the README's script makes it: Server.pfx, no password.
            string made = Path.Combine(Root, "source");
            var script = new ProcessStartInfo("bash") { UseShellExecute = false, RedirectStandardOutput = true };
            var repo = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the test binaries' folder until it reaches a folder that holds
            // StoragePlatform.sln, then finds the script under its scripts folder.
            while (!File.Exists(Path.Combine(repo.FullName, "StoragePlatform.sln")))
                repo = repo.Parent;
            script.ArgumentList.Add(Path.Combine(repo.FullName, "scripts", "storageserver-cert.sh"));
            script.ArgumentList.Add(made);
            using (Process run = Process.Start(script))
            {
                // Standard output is read to the end before waiting, so a full output pipe can't
                // block the script while the test waits for it to exit.
                run.StandardOutput.ReadToEnd();
                run.WaitForExit();
                Assert.Equal(0, run.ExitCode);
            }
            byte[] pfx = File.ReadAllBytes(Path.Combine(made, "Server.pfx"));
            string saved = Path.Combine(Globals.SettingsFolder, "Server.pfx");

            using (HttpClient admin = Client(Settings.AdminPass))
            {
                // Refused: the answer closes its connection and nothing is saved.
                HttpResponseMessage refused = admin.PutAsync(BaseUrl + "sys/server/certificate?filename=Server.pfx", new ByteArrayContent(new byte[] { 1, 2, 3 })).GetAwaiter().GetResult();
                // Three bytes aren't a PKCS#12 file: the answer carries Connection: close, no file
                // is written, and the certificate in use keeps its thumbprint.
                Assert.True(refused.Headers.ConnectionClose);
                Assert.False(File.Exists(saved));
                Assert.Equal(first, Globals.ServerCertificate.Thumbprint);

                HttpResponseMessage installed = admin.PutAsync(BaseUrl + "sys/server/certificate?filename=Server.pfx", new ByteArrayContent(pfx)).GetAwaiter().GetResult();
                Assert.Equal(HttpStatusCode.OK, installed.StatusCode);
                // ConnectionClose is a nullable bool here, so both null and false pass.
                Assert.NotEqual(true, installed.Headers.ConnectionClose);
            }

            Assert.Equal(pfx, File.ReadAllBytes(saved));
            // The PFX has no password, so loading it with the empty string gives the thumbprint
            // the server must now use.
            string received = X509CertificateLoader.LoadPkcs12(pfx, string.Empty).Thumbprint;
            Assert.Equal(received, Globals.ServerCertificate.Thumbprint);
            string presented = null;
            // The callback records the thumbprint the listener presents in the handshake and
            // returns true once one is captured.
            using (var client = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (message, certificate, chain, errors) => (presented = certificate.Thumbprint) != null }))
            {
                client.GetAsync(BaseUrl + "sys/server/guid").GetAwaiter().GetResult();
            }
            // A new connection after the upload already gets the received certificate, without the
            // listener being restarted.
            Assert.Equal(received, presented);
        }
    }
}
