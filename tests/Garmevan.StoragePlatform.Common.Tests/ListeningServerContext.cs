/*
 * Starts a real TLS listener for tests. StartServer picks a free loopback port, installs a fresh
 * self-signed certificate as Globals.ServerCertificate, and builds a Comms manager over the test's
 * services plus authentication and routing. Client returns an HttpClient that accepts that
 * certificate and can send Basic credentials for the admin. Dispose stops the listener and clears
 * the certificate before the base class removes the temporary folder.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Garmevan.StoragePlatform.Common.Interface;
using Microsoft.Extensions.DependencyInjection;

namespace Garmevan.StoragePlatform.Common.Tests
{
    /// <summary>
    /// A server's comms manager listening with TLS on a free loopback port, its admin signed in as on the servers
    /// (SPAuthenticator), over the services that a test registers.
    /// </summary>
    public abstract class ListeningServerContext : CommonTestContext
    {
        private class Comms : SPCommsManager
        {
            public Comms(IServiceProvider serviceProvider, IAuthenticators authenticators) : base(serviceProvider)
            {
                // Registers the user authenticator only when its key is absent, so a second
                // manager over the same provider adds no duplicate.
                if (!authenticators.TryGetAuthenticator(Authenticators.SPAuthenticator, out _))
                {
                    authenticators.Register<SPUserAuthentication>(Authenticators.SPAuthenticator);
                }
            }
        }

        private SPCommsManager comms;

        protected string BaseUrl => "https://127.0.0.1:" + Settings.PublicPort + "/";

        /// <summary>Starts the listener over the test's services and the authentication the servers register.</summary>
        protected void StartServer(IServiceCollection services)
        {
            Settings.PublicIp = new List<string> { "127.0.0.1" };
            // Port 0 lets the operating system choose a free port; the probe is stopped so the
            // manager can bind that port itself.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Settings.PublicPort = (ushort)((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            using (RSA key = RSA.Create(2048))
            using (X509Certificate2 certificate = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                       .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1)))
            {
                // Exporting to PFX and loading it back gives a certificate that holds its own
                // private key and outlives the RSA key disposed at the end of the using. Its
                // validity runs from a day back to a day ahead of now.
                Globals.ServerCertificate = X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
            }

            ServiceProvider provider = services
                .AddSingleton<IAuthenticators, Authenticators>()
                .AddTransient<SPUserAuthentication>()
                .AddSingleton<IHttpRouteHandler, HttpRouteHandler>()
                .BuildServiceProvider();
            comms = new Comms(provider, provider.GetRequiredService<IAuthenticators>());
            comms.Start();
        }

        /// <summary>A client of the listener (any certificate), signed in as the admin with the password given, or anonymous.</summary>
        protected static HttpClient Client(string adminPassword = null)
        {
            var client = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (message, certificate, chain, errors) => true });
            if (adminPassword != null)
            {
                // For example, the password "pw" makes the header "Basic YWRtaW46cHc=", the base64
                // of "admin:pw".
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.ASCII.GetBytes("admin:" + adminPassword)));
            }

            return client;
        }

        /// <summary>
        /// The listener is stopped before the base class deletes the temporary folder, and the
        /// global certificate is cleared so the next test starts without it.
        /// </summary>
        public override void Dispose()
        {
            comms?.Stop();
            Globals.ServerCertificate = null;
            base.Dispose();
        }
    }
}
