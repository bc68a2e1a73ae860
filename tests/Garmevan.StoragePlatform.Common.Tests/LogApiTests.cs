/*
 * Exercises the logs route twice: first by handing a parsed request straight to HandleRestRequest
 * through a small Comms subclass, then over the TLS listener from ListeningServerContext. Both
 * tests point the API at a temporary folder through the LogsFolder environment variable. They
 * clear it in finally, because environment variables are shared by the whole process and would
 * otherwise reach later tests.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using Garmevan.StoragePlatform.Common.Api.Logs;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Web;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Garmevan.StoragePlatform.Common.Tests
{
    /// <summary>
    /// The logs API (/api/logs) as a server routes it: the log file of a day, from the source asked for; a day without one is named in the answer.
    /// </summary>
    public class LogApiTests : ListeningServerContext
    {
        private class Comms : SPCommsManager
        {
            public Comms(IServiceProvider serviceProvider) : base(serviceProvider)
            {
            }

            /// <summary>
            /// Exposes the protected HandleRestRequest so a request can be routed without a socket
            /// or authentication.
            /// </summary>
            public bool Rest(CallContext callContext, SPHttpRequest request, SPHttpResponse response) => HandleRestRequest(callContext, request, response);
        }

        [Fact]
        public void LogFileOfADayComesFromItsSource()
        {
            string logs = Path.Combine(Root, "Logs");
            Directory.CreateDirectory(logs);
            // Files are named by source and day: an info file and an error file for the first day,
            // and an error file for the next day, so only one of them can match the request.
            File.WriteAllText(Path.Combine(logs, "StorageServerLog-2026-12-01.log"), "info of the first");
            File.WriteAllText(Path.Combine(logs, "StorageServerError-2026-12-01.log"), "errors of the first");
            File.WriteAllText(Path.Combine(logs, "StorageServerError-2026-12-02.log"), "errors of the second");
            Environment.SetEnvironmentVariable("LogsFolder", logs);
            try
            {
                var services = new ServiceCollection()
                    .AddSingleton<IServerStatus>(ServerStatus.Instance)
                    .AddSingleton<IHttpRouteHandler, HttpRouteHandler>()
                    .AddScoped<ILogApiService, LogApiService>()
                    .AddScoped<LogApiServiceHandler>()
                    .BuildServiceProvider();
                // The route is registered on the handler resolved from the same provider that the
                // Comms below is built from.
                services.GetRequiredService<IHttpRouteHandler>().Register<LogApiServiceHandler>("/api/logs");
                var comms = new Comms(services);

                var request = SPHttpRequest.Read(new MemoryStream(Encoding.ASCII.GetBytes("GET /api/logs/error/2026-12-01 HTTP/1.1\r\nHost: localhost\r\n\r\n")));
                var response = new SPHttpResponse(new MemoryStream(), request);
                var callContext = new CallContext { Request = request, Response = response, Populated = true };
                // The call is also published through Globals.CallContext, which is reset to null
                // in finally so no later test sees it.
                Globals.CallContext = callContext;

                Assert.True(comms.Rest(callContext, request, response));
                Assert.Equal(200, (int)response.StatusCode);
                using (var reader = new StreamReader(response.OutputStream))
                {
                    // Only the first day's error file may come back, not its info file or the next
                    // day's errors.
                    Assert.Equal("errors of the first", reader.ReadToEnd());
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("LogsFolder", null);
                Globals.CallContext = null;
            }
        }

        [Fact]
        public void DayWithoutLogFileIsNamedInTheAnswer()
        {
            string logs = Path.Combine(Root, "Logs");
            Directory.CreateDirectory(logs);
            Environment.SetEnvironmentVariable("LogsFolder", logs);
            try
            {
                StartServer(new ServiceCollection()
                    .AddSingleton<IServerStatus>(ServerStatus.Instance)
                    .AddScoped<ILogApiService, LogApiService>()
                    .AddScoped<LogApiServiceHandler>());
                // The route is added through a separate handler constructed with null after the
                // listener has started; the expected answer depends on that registration reaching
                // the listener's routing.
                new HttpRouteHandler(null).Register<LogApiServiceHandler>("/api/logs");

                using (HttpClient admin = Client(Settings.AdminPass))
                {
                    string answer = admin.GetAsync(BaseUrl + "api/logs/info/2020-01-01").GetAwaiter().GetResult().Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    // The date in the expected text is DateTime.ToString() of that day at
                    // midnight, so its format follows the current culture.
                    Assert.Contains("No log file found for date " + new DateTime(2020, 1, 1), answer);
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("LogsFolder", null);
            }
        }
    }
}
