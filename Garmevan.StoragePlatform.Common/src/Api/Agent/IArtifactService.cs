using System.IO;
using System.Collections.Generic;

namespace Garmevan.StoragePlatform.Common.api.Agent
{
    using System.Threading.Tasks;

    /// <summary>
    /// Interface for Artifact Service
    /// </summary>
    public interface IArtifactService
    {
        /// <summary>
        /// Has a getter and a setter, so the API value can be changed after the service is created.
        /// </summary>
        string Api { get; set; }

        /// <summary>
        /// API call to get all the artifact hash values saved under the Staging folder
        /// </summary>
        /// <returns>List of strings. Each string is an artifact hash</returns>
        Task<List<string>> GetAllArtifactsAsync();

        /// <summary>
        /// API call to get the artifact associated with the artifact hash
        /// </summary>
        /// <param name="artifactHash">String of Sha256 hash</param>
        /// <returns>Stream of the artifact</returns>
        Task<Stream> GetArtifactAsync(string artifactHash);

        /// <summary>
        /// API call to create a new artifact
        /// </summary>
        /// <param name="artifactHash">Hash value in an alphanumeric string</param>
        /// <param name="artifactFileContent">File that is being uploaded</param>
        Task CreateNewArtifactAsync(string artifactHash, FileStream artifactFileContent);

        /// <summary>
        /// API call to upload a zipped file that contains multiple artifacts that will be saved in the staging folder
        /// This will override any artifacts in the staging folder that have the same artifact hash
        /// </summary>
        /// <param name="artifactZipFileContent">The stream of the zip file to be uploaded</param>
        Task UploadZipWithArtifactsAsync(Stream artifactZipFileContent);

        /// <summary>
        /// API call to delete an artifact and its associated metadata files
        /// </summary>
        /// <param name="artifactHash">The artifact hash of the item to be deleted</param>
        Task DeleteArtifactAsync(string artifactHash);

        /// <summary>
        /// API call to delete all artifacts in staging
        /// </summary>
        Task DeleteAllArtifactsAsync();
    }
}
