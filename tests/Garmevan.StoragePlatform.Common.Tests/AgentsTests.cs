/*
 * Checks that a listening server, given the agents API handler and the services it resolves,
 * answers a GET on api/agents/{type} with the newest file of that type from the Agents folder
 * under the update search path, and answers 404 for a type with no file.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using Garmevan.StoragePlatform.Common.Api.Agents;
using Garmevan.StoragePlatform.Common.Interface;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Garmevan.StoragePlatform.Common.Tests
{
    /// <summary>The stand-alone agents' downloads (/api/agents) as a server routes them: the newest version of a type.</summary>
    public class AgentsTests : ListeningServerContext
    {
        [Fact]
        public void AgentDownloadIsTheNewestVersionOfItsType()
        {
            string agents = Path.Combine(Settings.SPUpdateSearchPath, "Agents");
            Directory.CreateDirectory(agents);
            // As text "1.9.0" sorts after "1.10.0", so getting the 1.10.0 file back shows that
            // versions are compared by number.
            File.WriteAllText(Path.Combine(agents, "Agent-restore-1.9.0.exe"), "nine");
            File.WriteAllText(Path.Combine(agents, "Agent-restore-1.10.0.exe"), "ten");
            // A newer version of another type, which the restore request must not pick.
            File.WriteAllText(Path.Combine(agents, "Agent-backup-2.0.0.exe"), "other type");
            // The session manager is given a lazy task manager that yields null, so no task
            // manager is built.
            var services = new ServiceCollection()
                .AddScoped<ISPSessionManager>(s => new SPSessionManager(new Lazy<ISPTaskManager>(() => null)))
                .AddScoped<IAgentDefinitions, AgentDefinitions>()
                .AddScoped<ISPAgentsApiService, SPAgentsApiService>()
                .AddScoped<SPAgentsApiServiceHandler>();
            StartServer(services);
            new HttpRouteHandler(null).Register<SPAgentsApiServiceHandler>("/api/agents");

            using (HttpClient admin = Client(Settings.AdminPass))
            {
                HttpResponseMessage response = admin.GetAsync(BaseUrl + "api/agents/restore").GetAwaiter().GetResult();

                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.Equal("ten", response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
                // The name may be quoted in the Content-Disposition header, so the quotes are
                // trimmed before comparing.
                Assert.Equal("Agent-restore-1.10.0.exe", response.Content.Headers.ContentDisposition?.FileName?.Trim('"'));
                Assert.Equal(HttpStatusCode.NotFound, admin.GetAsync(BaseUrl + "api/agents/unknown").GetAwaiter().GetResult().StatusCode);
            }
        }
    }
}
