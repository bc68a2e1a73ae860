/*
 * Wraps the artifact HTTP endpoints. Each method builds a URL from Api, adds "/" and the artifact
 * name when one is given, and returns the task of the matching inherited BaseWebService helper.
 * Listing and downloading use GET, creating uses PUT with a file stream, uploading many uses POST
 * as application/zip, and removing uses DELETE.
 */
using System.Collections.Generic;
using System.IO;

namespace Garmevan.StoragePlatform.Common.api.Agent
{
    using System.Threading.Tasks;

    public class ArtifactService : BaseWebService, IArtifactService
    {
        private string api;
        public string Api {
            get => this.api;
            // Slashes and backslashes are trimmed from both ends, so "/api/x/" is stored as
            // "api/x" and "{Api}/{name}" gets exactly one separator. A null value throws instead.
            set => this.api = value != null ? value.Trim('\\', '/') : throw new System.ArgumentNullException(nameof (Api));
        }


        public ArtifactService(string hostName, int? port, string username, string password, bool secure): base(hostName, port, username, password, secure)
        {
            this.Api = "api/agent/artifacts";
        }

        public Task<List<string>> GetAllArtifactsAsync() => base.HttpGetRequest<List<string>>(this.Api);

        public Task<Stream> GetArtifactAsync(string artifactName) => base.HttpGetRequestDownload($"{this.Api}/{artifactName}");

        public Task CreateNewArtifactAsync(string artifactName, FileStream artifactFileContent) => base.HttpPutRequest($"{this.Api}/{artifactName}", artifactFileContent);

        public Task UploadZipWithArtifactsAsync(Stream artifactZipFileContent) => base.HttpPostRequest(this.Api, artifactZipFileContent, "application/zip");

        public Task DeleteAllArtifactsAsync() => base.HttpDeleteRequest(this.Api);

        public Task DeleteArtifactAsync(string artifactName) => base.HttpDeleteRequest($"{this.Api}/{artifactName}");
    }
}
