using System.IO;
using System.Net;
using System.Net.Http;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Garmevan.StoragePlatform.Common.Tests
{
    /// <summary>
    /// The agent artifacts store (api/agent/artifacts) as a server serves it: through its TLS listener and the
    /// controllers of its web pipeline; downloads for anyone, changes for the admin.
    /// </summary>
    public class ArtifactsTests : ListeningServerContext
    {
        [Fact]
        public void StoredArtifactIsDownloadedAndOnlyTheAdminChangesTheStore()
        {
            Directory.CreateDirectory(Settings.ArtifactsPath);
            string id = "3f2a9c0d5e";
            File.WriteAllText(Path.Combine(Settings.ArtifactsPath, id), "artifact bytes");
            StartServer(new ServiceCollection());
            string url = BaseUrl + "api/agent/artifacts/" + id;

            using (HttpClient admin = Client(Settings.AdminPass))
            {
                HttpResponseMessage response = admin.GetAsync(url).GetAwaiter().GetResult();

                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.Equal("application/octet-stream", response.Content.Headers.ContentType.MediaType);
                Assert.Equal("artifact bytes", response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            }

            // A caller without credentials reaches the controllers too, and their [Authorize] refuses it.
            using (HttpClient anonymous = Client())
            {
                Assert.Equal("artifact bytes", anonymous.GetStringAsync(url).GetAwaiter().GetResult());
                Assert.False(anonymous.DeleteAsync(url).GetAwaiter().GetResult().IsSuccessStatusCode);
                Assert.True(File.Exists(Path.Combine(Settings.ArtifactsPath, id)));
            }
        }
    }
}
