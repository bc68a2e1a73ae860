/*
 * Checks the running server's file endpoints: reading logs, serving agent installers by type and
 * version, storing an uploaded server update, and storing agent artifacts under their SHA-256 id.
 * Each test starts its own server and uses an authenticated HTTP client. Text turns any
 * non-success response into a failed assertion carrying the status and body.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using Renvinex.Utilities.Compression;
using Renvinex.Utilities.Strings;
using Xunit;

namespace Garmevan.StoragePlatform.StorageServerProtocol.Tests
{
    /// <summary>The running server's files: its logs (/api/logs), agent downloads (/api/agents) and agent artifacts (api/agent/Artifacts).</summary>
    public class DownloadsTests
    {
        /// <summary>
        /// Reads the body before asserting, so a failure message shows what the server answered.
        /// </summary>
        private static string Text(HttpResponseMessage response)
        {
            string body = response.Content.ReadAsStringAsync().Result;
            Assert.True(response.IsSuccessStatusCode, response.StatusCode + ": " + body);
            return body;
        }

        [Fact]
        public void LogsAreListedAndTheActiveLogIsRead()
        {
            using (var server = new RunningServer())
            using (var client = server.Client())
            {
                // The log categories must come back in exactly this order.
                Assert.Equal(new[] { "info", "error", "zip", "active" }, JArray.Parse(Text(client.GetAsync("/api/logs").Result)).Select(s => (string)s));
                var logs = JArray.Parse(Text(client.GetAsync("/api/logs/info").Result));
                // A freshly started server lists a single info log, named by today's local date in
                // yyyy-MM-dd form.
                Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), (string)logs.Single()["Date"]);
                string today = Text(client.GetAsync("/api/logs/info/" + DateTime.Now.ToString("yyyy-MM-dd")).Result);
                Assert.Contains("Starting StorageServer", today);

                // The active log endpoint answers with a number that must be greater than zero.
                Assert.True(long.Parse(Text(client.GetAsync("/api/logs/active").Result)) > 0);
                // Asking for this path with only text/plain accepted returns log text that holds
                // the startup line.
                var request = new HttpRequestMessage(HttpMethod.Get, "/api/logs/active/1");
                request.Headers.Accept.Clear();
                request.Headers.Accept.ParseAdd("text/plain");
                Assert.Contains("Starting StorageServer", Text(client.SendAsync(request).Result));

                // A client built without credentials is refused with Unauthorized.
                using (var nobody = server.Client(null))
                {
                    Assert.Equal(HttpStatusCode.Unauthorized, nobody.GetAsync("/api/logs/info").Result.StatusCode);
                }
            }
        }

        [Fact]
        public void AgentsAreDownloadedByTypeNewestFirst()
        {
            using (var server = new RunningServer())
            using (var client = server.Client())
            {
                // The agents the update folder holds are served by type, the newest version first.
                string agents = Path.Combine(server.SettingsFolder, "SPUpdates", "Agents");
                Directory.CreateDirectory(agents);
                // The 2.1.0 file holds 5000 random bytes and the 1.9.0 file just 10 bytes, so the
                // returned bytes show which version was served.
                byte[] agent = RandomNumberGenerator.GetBytes(5000);
                File.WriteAllBytes(Path.Combine(agents, "Garmevan-backupagent-2.1.0.exe"), agent);
                File.WriteAllBytes(Path.Combine(agents, "Garmevan-backupagent-1.9.0.exe"), new byte[10]);
                Assert.Equal(agent, client.GetByteArrayAsync("/api/agents/backupagent").Result);
                Assert.Contains("2.1.0", Text(client.GetAsync("/api/agents/backupagent/versions").Result));
                // A type with no matching file answers NotFound.
                Assert.Equal(HttpStatusCode.NotFound, client.GetAsync("/api/agents/unknownagent").Result.StatusCode);
            }
        }

        [Fact]
        public void UploadedServerUpdateIsStoredAndListedUnderItsName()
        {
            using (var server = new RunningServer())
            using (var client = server.Client())
            {
                byte[] update = RandomNumberGenerator.GetBytes(70000);
                // The update is stored under its own name in SPUpdates below the settings folder
                // and answered with Created.
                Assert.Equal(HttpStatusCode.Created, client.PutAsync("/api/system/update/storageserver-update.deb", new ByteArrayContent(update)).Result.StatusCode);
                Assert.Equal(update, File.ReadAllBytes(Path.Combine(server.SettingsFolder, "SPUpdates", "storageserver-update.deb")));
                Assert.Equal(new[] { "storageserver-update.deb" }, JArray.Parse(Text(client.GetAsync("/api/system/update").Result)).Select(f => (string)f));
            }
        }

        [Fact]
        public void ArtifactsAreUploadedByTheirHashAndDownloadedAsStored()
        {
            using (var server = new RunningServer())
            using (var client = server.Client())
            {
                // An artifact is named by the SHA-256 of its content and uploaded compressed.
                byte[] artifact = RandomNumberGenerator.GetBytes(20000);
                // The id is the hex SHA-256 of the uncompressed content, not of the compressed
                // body that is uploaded.
                string id = SHA256.HashData(artifact).ToHex();
                var compressed = new MemoryStream();
                // Disposing the compressor finishes the compressed data before ToArray reads it.
                using (var compressor = compressed.Compress(true))
                {
                    compressor.Write(artifact, 0, artifact.Length);
                }
                // The same compressed body under an id that hashes different content is refused
                // with BadRequest.
                Assert.Equal(HttpStatusCode.BadRequest, client.PutAsync("/api/agent/Artifacts/" + SHA256.HashData(new byte[1]).ToHex(), new ByteArrayContent(compressed.ToArray())).Result.StatusCode);
                // Text asserts that the upload under the matching id succeeds.
                Text(client.PutAsync("/api/agent/Artifacts/" + id, new ByteArrayContent(compressed.ToArray())).Result);
                Assert.Contains(id, JArray.Parse(Text(client.GetAsync("/api/agent/Artifacts").Result)).Select(a => (string)a));
                // The artifact downloads still compressed, as stored, so it is decompressed before
                // comparing.
                using (var stored = client.GetStreamAsync("/api/agent/Artifacts/" + id).Result)
                using (var decompressed = stored.Decompress())
                {
                    var bytes = new MemoryStream();
                    decompressed.CopyTo(bytes);
                    Assert.Equal(artifact, bytes.ToArray());
                }
            }
        }
    }
}
