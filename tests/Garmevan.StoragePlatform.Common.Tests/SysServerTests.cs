using System;
using System.Net;
using System.Net.Http;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Sys.Server;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Garmevan.StoragePlatform.Common.Tests
{
    /// <summary>The servers' system service (/sys/server) as a server routes it: for the admin over TLS only.</summary>
    public class SysServerTests : ListeningServerContext
    {
        [Fact]
        public void AdminGetsTheServerGuidAndAWrongPasswordIsRefused()
        {
            var services = new ServiceCollection()
                .AddTransient(s => new Lazy<ISPSessionManager>(() => null))
                .AddTransient(s => new Lazy<ISPTelemetryHelper>(() => null))
                .AddTransient(s => new Lazy<ISPPasswordHelper>(() => null))
                .AddTransient(s => new Lazy<ISPServersHelper>(() => null))
                .AddTransient(s => new Lazy<ISPServerBackupHelper>(() => null))
                .AddScoped<ICommonServerService, CommonServerService>()
                .AddScoped<CommonServerServiceHandler>();
            StartServer(services);
            new HttpRouteHandler(null).Register<CommonServerServiceHandler>("/sys/server");

            using (HttpClient admin = Client(Settings.AdminPass))
            {
                var request = new HttpRequestMessage(System.Net.Http.HttpMethod.Get, BaseUrl + "sys/server/guid");
                request.Headers.Accept.ParseAdd("application/json");
                HttpResponseMessage response = admin.SendAsync(request).GetAwaiter().GetResult();

                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.Equal("\"" + Settings.ServerGuid + "\"", response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            }

            using (HttpClient wrong = Client("not-the-password"))
            {
                Assert.Equal(HttpStatusCode.Unauthorized, wrong.GetAsync(BaseUrl + "sys/server/guid").GetAwaiter().GetResult().StatusCode);
            }
        }
    }
}
