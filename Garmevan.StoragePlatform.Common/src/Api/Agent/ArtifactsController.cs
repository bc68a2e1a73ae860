/*
 * Serves an HTTP API over a directory of artifact files, whose names must pass
 * Formatting.IsValidArtifactFileName and, on upload, are read as the hex SHA-256 of the file's
 * decompressed content. Listing and downloading carry no role attribute here. Uploading one
 * artifact by PUT, uploading a ZIP of many by POST, and deleting one or all require the admin
 * role. Each upload is written into a new GUID-named folder under the agent temp path and hashed
 * while streaming. It is renamed into the artifacts path only when its hash matches, and the temp
 * folder is removed afterwards. When a rename fails with an IOException, CheckLockedArtifact
 * decides whether the file already in place has the right content, so the upload can still count
 * as done.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using Renvinex.Utilities;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Compression;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.FileSystem;
using Renvinex.Utilities.Streams;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.Common.Api.Agent
{
    [Route("api/agent/[controller]")]
    public class ArtifactsController : BaseApiController
    {
        /// <summary>
        /// The route name "Agent" is what Post passes to Url.Link to build its Created location, so
        /// renaming it breaks that link.
        /// </summary>
        [HttpGet(Name = "Agent")]
        public IEnumerable<string> Get()
        {
            // Lists only the top-level files of the artifacts path whose names pass the artifact
            // name check, skipping directories and other files. The LINQ query is deferred, so the
            // directory is read when the result is enumerated during serialization, not when this
            // method returns.
            return Storage.FileSystem.GetEntries(Globals.BaseSettings.ArtifactsPath, ReturnDirectories.No, SearchOption.TopDirectoryOnly)
             .Select(e => e.Name)
             .Where(Formatting.IsValidArtifactFileName);
        }

        [HttpGet("{id}")]
        public IActionResult Get(string id)
        {
            // The name check runs before the id is joined to the artifacts path, so only names the
            // validator accepts can reach the file system.
            if (!Formatting.IsValidArtifactFileName(id))
            {
                return BadRequest(GetModelStateError("id", "Invalid Artifact hash"));
            }
            var fileName = Formatting.CombinePath(Globals.BaseSettings.ArtifactsPath, id);
            if (!Storage.FileSystem.Exists(fileName))
            {
                return NotFound();
            }
            var result = Request.CreateResponse(HttpStatusCode.OK);
            // FileShare.ReadWrite lets the file be read while another request writes or renames
            // it. The stream is handed to the response content rather than disposed here.
            var stream = Storage.ReadFile(fileName, FileShare.ReadWrite);
            result.Content = new StreamContent(stream);
            result.Content.Headers.ContentLength = stream.Length;
            result.Content.Headers.ContentType = new global::System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
            // The stored bytes are sent exactly as they sit on disk, with no decompression on the
            // way out.
            result.Content.Headers.ContentEncoding.Add("identity");
            return new global::System.Web.Http.ResponseMessageResult(result);
        }

        [Authorize(Roles = "admin")]
        [HttpPut("{id}")]
        public async global::System.Threading.Tasks.Task<IActionResult> Put(string id)
        {
            if (!Formatting.IsValidArtifactFileName(id))
            {
                return BadRequest(GetModelStateError("id", "Invalid Artifact name"));
            }
            // A missing body, a missing Content-Length or a zero length all give 400. This means
            // uploads without a declared length are refused before any file is created.
            if (Request.Content == null || !Request.Content.Headers.ContentLength.HasValue || Request.Content.Headers.ContentLength.Value == 0)
            {
                return BadRequest("Invalid request: no content");
            }
            var contentLength = Request.Content.Headers.ContentLength.Value;
            // The limit is checked against the declared Content-Length, before any bytes are read.
            if (contentLength > Globals.MaxUpdateFileSize)
            {
                return BadRequest($"Content exceeds the maximum size of {Globals.MaxUpdateFileSize.ToSizeString()}");
            }

            // Each request gets its own GUID folder, so concurrent uploads of the same id never
            // share a temp file. The finally block removes this folder on every exit path.
            var path = Formatting.CombinePath(Globals.BaseSettings.AgentTempPath, Guid.NewGuid().ToString());
            var tempFile = Formatting.CombinePath(path, id);
            var filePath = Formatting.CombinePath(Globals.BaseSettings.ArtifactsPath, id);
            // The id is turned into the expected digest bytes, which are compared with the SHA-256
            // of the decompressed body.
            var hash = Conversion.HexToBytes(id);
            try
            {
                if (Logger.IsTraceEnabled)
                {
                    Logger.Trace("Saving artifact file to " + filePath + " (" + contentLength.ToSizeString() + ")");
                    Logger.Trace("Creating artifact in temp folder " + path);
                }
                Directory.CreateDirectory(path);
                var contentStream = await Request.Content.ReadAsStreamAsync();
                using (var stream = Storage.CreateFile(tempFile, 0))
                {
                    // The hasher writes to Stream.Null, so it only computes a digest. The splitter
                    // is given the request body and the temp file stream, and the stored temp file
                    // is what is renamed later. The hash is taken over the decompressed output
                    // read from the splitter.
                    var hasher = new HashStream(CryptoUtils.CreateSha256(), Stream.Null, true);
                    var splitter = new SplitterStream(contentStream, stream);
                    try
                    {
                        await splitter.Decompress().CopyToAsync(hasher);
                    }
                    catch (ArgumentOutOfRangeException aore)
                    {
                        Logger.Debug(aore, "Failed to read/write request content for an Artifact (signature)");
                        return BadRequest("Content is not a valid Artifact");
                    }
                    catch (Renvinex.Utilities.Compression.LZMA.DataErrorException dee)
                    {
                        Logger.Debug(dee, "Failed to read/write request content for an Artifact (LZMA)");
                        return BadRequest("Content is not a valid Artifact");
                    }
                    // The hasher is closed before Hash is read, so the digest covers all bytes
                    // copied into it.
                    hasher.Close();
                    if (!hasher.Hash.ContentsEquals(hash))
                    {
                        // On a hash mismatch, the open temp file is marked for deletion when its
                        // handle closes. Nothing reaches the artifacts path.
                        Storage.FileSystem.DeleteOpenFileOnClose(stream.GetHandleSafely(), tempFile);
                        return BadRequest("Invalid content: file is not a valid Artifact");
                    }
                    if (!Directory.Exists(Globals.BaseSettings.ArtifactsPath))
                    {
                        Directory.CreateDirectory(Globals.BaseSettings.ArtifactsPath);
                    }
                    // The file is renamed while its handle is still open, moving the verified temp
                    // file straight to its final name.
                    Storage.FileSystem.RenameOpenFile(stream.GetHandleSafely(), tempFile, filePath, true);
                }
                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("Saved artifact file to " + filePath + " (" + contentLength.ToSizeString() + ")");
                }
                // The location is built from the request Host header with a fixed https scheme,
                // and the id is returned as the body.
                return Created(
                    Formatting.FormatWith("https://{0}/api/agent/Artifacts/{1}", Request.Headers.Host, id),
                    id);
            }
            catch (IOException ioe)
            {
                Logger.Debug(ioe, "Artifact '" + id + "' could not be replaced " + filePath);
                // An IOException here most often comes from the rename over an existing file in
                // use. If that file already decompresses to the expected hash, the upload is
                // reported as created anyway; otherwise the exception is rethrown.
                if (CheckLockedArtifact(filePath, id, hash))
                {
                    return Created(
                        Formatting.FormatWith("https://{0}/api/agent/Artifacts/{1}", Request.Headers.Host, id),
                        id);
                }
                else
                {
                    throw;
                }
            }
            catch (Exception e)
            {
                // Any other failure is logged and rethrown unchanged. The finally block still
                // removes the temp folder.
                Logger.Warn(e, "Failed to save Artifact " + filePath);
                throw;
            }
            finally
            {
                // Cleanup errors are only logged, so they never replace the response or the
                // exception already in flight.
                try
                {
                    if (Directory.Exists(path))
                    {
                        Storage.FileSystem.DeleteDirectory(path);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn(ex, "Failed to remove temp folder " + path);
                }
            }
        }

        [Authorize(Roles = "admin")]
        [HttpPost]
        public async global::System.Threading.Tasks.Task<IActionResult> Post()
        {
            if (Request.Content == null || !Request.Content.Headers.ContentLength.HasValue || Request.Content.Headers.ContentLength.Value == 0)
            {
                return BadRequest("Invalid request: no content");
            }
            if (Request.Content.Headers.ContentLength.Value > Globals.MaxUpdateFileSize)
            {
                return BadRequest($"Content exceeds the maximum size of {Globals.MaxUpdateFileSize.ToSizeString()}");
            }
            // Only application/zip is accepted. The media type is compared without regard to case,
            // and any other type gets 415.
            if (Request.Content.Headers.ContentType == null || !Request.Content.Headers.ContentType.MediaType.Equals("application/zip", StringComparison.OrdinalIgnoreCase))
            {
                return new global::System.Web.Http.ResponseMessageResult(Request.CreateErrorResponse(HttpStatusCode.UnsupportedMediaType, "Media-Type must be application/zip"));
            }
            var path = Formatting.CombinePath(Globals.BaseSettings.AgentTempPath, Guid.NewGuid().ToString());
            Logger.Debug("Saving Artifact files to {0}", path);
            var successful = new List<string>();
            var failed = new List<string>();
            int duplicated = 0;
            try
            {
                const int bufferSize = 2048;
                Directory.CreateDirectory(path);
                // The whole body is first saved as content.zip in the temp folder, and the ZIP
                // reader then opens that file.
                var contentFile = Formatting.CombinePath(path, "content.zip");
                using (var fileStream = Storage.CreateFile(contentFile, 0))
                {
                    var contentStream = await Request.Content.ReadAsStreamAsync();
                    await contentStream.CopyToAsync(fileStream);
                }
                using (var zipStream = new Renvinex.Utilities.Compression.Zip.ZipInputStream(contentFile))
                {
                    Renvinex.Utilities.Compression.Zip.ZipEntry entry;
                    while ((entry = zipStream.GetNextEntry()) != null)
                    {
                        if (entry.IsDirectory)
                        {
                            continue;
                        }
                        // Any folder part of the entry name is dropped. For example, "dir/sub/abc"
                        // gives indexStart 7, and Substring(8, 3) yields "abc", which is then
                        // validated as an artifact name.
                        var indexStart = entry.FileName.LastIndexOfAny(new[] { '\\', '/' });
                        var fileName = indexStart >= 0 ? entry.FileName.Substring(indexStart + 1, entry.FileName.Length - indexStart - 1) : entry.FileName;
                        var finalPath = Formatting.CombinePath(Globals.BaseSettings.ArtifactsPath, fileName);
                        try
                        {
                            if (!Formatting.IsValidArtifactFileName(fileName))
                            {
                                Logger.Trace("Skipping file with invalid Artifact name {0}", entry.FileName);
                                continue;
                            }
                            // Only names already saved count as duplicates. A name that failed
                            // earlier in the same ZIP is tried again, and if it then succeeds, the
                            // finally block moves it from failed to successful.
                            if (successful.Contains(fileName))
                            {
                                Logger.Trace("Skipping duplicate Artifact name {0}", entry.FileName);
                                duplicated++;
                                continue;
                            }
                            bool success = false;
                            string filePath = Path.Combine(path, fileName);
                            byte[] hash = Conversion.HexToBytes(fileName);
                            using (var fileStream = Storage.CreateFile(filePath, 0))
                            {
                                // The splitter reads the current ZIP entry and is given the
                                // per-entry temp file stream. The decompressed data is hashed
                                // against the digest taken from the entry's file name.
                                var outStream = new SplitterStream(zipStream, true, fileStream, true);
                                try
                                {
                                    var unzipped = outStream.Decompress(true);
                                    var hashStream = new HashStream(CryptoUtils.CreateSha256(), Stream.Null, true);
                                    unzipped.CopyTo(hashStream, bufferSize);
                                    hashStream.Close();
                                    if (hashStream.Hash.ContentsEquals(hash))
                                    {
                                        // success is set before the rename. If the rename then
                                        // throws an IOException, the catch below decides whether
                                        // the entry still counts.
                                        success = true;
                                        Logger.Debug("Saving Artifact {0} Size {1}", fileName, entry.UncompressedSize);
                                        Storage.FileSystem.RenameOpenFile(fileStream.GetHandleSafely(), filePath, finalPath, true);
                                    }
                                    else
                                    {
                                        Logger.Debug("Ignoring file with invalid SHA-256 hash {0} Size {1}", fileName, entry.UncompressedSize);
                                    }
                                }
                                catch (IOException ioe)
                                {
                                    Logger.Debug(ioe, string.Format("Could not replace Artifact with signature {0} Size {1}", fileName, entry.UncompressedSize));
                                    // When the existing artifact already has the right content,
                                    // success is left as it was and the temp copy is deleted on
                                    // close. Otherwise success is cleared, so the finally block
                                    // records the name as failed.
                                    if (CheckLockedArtifact(finalPath, fileName, hash))
                                    {
                                        Storage.FileSystem.DeleteOpenFileOnClose(fileStream.GetHandleSafely(), filePath);
                                    }
                                    else
                                    {
                                        success = false;
                                    }
                                }
                                catch (ArgumentOutOfRangeException aore)
                                {
                                    Logger.Debug(aore, string.Format("File aborted due to unrecognised signature {0} Size {1}", fileName, entry.UncompressedSize));
                                    // After a decompression error, the rest of the entry is read
                                    // through the splitter into Stream.Null before moving on to
                                    // the next entry.
                                    outStream.CopyTo(Stream.Null);
                                    success = false;
                                }
                                catch (Renvinex.Utilities.Compression.LZMA.DataErrorException dee)
                                {
                                    Logger.Debug(dee, string.Format("File aborted due to LZMA decompression failure {0} Size {1}", fileName, entry.UncompressedSize));
                                    outStream.CopyTo(Stream.Null);
                                    success = false;
                                }
                                catch (Exception e2)
                                {
                                    Logger.Debug(e2, string.Format("File aborted due to error {0} Size {1}", fileName, entry.UncompressedSize));
                                    outStream.CopyTo(Stream.Null);
                                    success = false;
                                }
                                finally
                                {
                                    // Each processed entry ends in exactly one of the lists. A
                                    // failed entry's temp file is also marked for deletion when
                                    // its handle closes.
                                    if (success)
                                    {
                                        successful.Add(fileName);
                                        if (failed.Contains(fileName))
                                        {
                                            failed.Remove(fileName);
                                        }
                                    }
                                    else
                                    {
                                        if (!failed.Contains(fileName))
                                        {
                                            failed.Add(fileName);
                                        }
                                        Storage.FileSystem.DeleteOpenFileOnClose(fileStream.GetHandleSafely(), filePath);
                                    }
                                }
                            }
                        }
                        catch (Exception ioe)
                        {
                            Logger.Debug(ioe, string.Format("Unable to process file {0} Size {1}", fileName, entry.UncompressedSize));
                            if (!failed.Contains(fileName))
                            {
                                failed.Add(fileName);
                            }
                        }
                    }
                }
                int successCount = successful.Count;
                int failureCount = failed.Count;
                // With no saved artifact the answer is 400 whether entries failed, were all
                // skipped as invalid names, or the ZIP was empty.
                if (successCount == 0)
                {
                    if (failureCount > 0)
                    {
                        Logger.Warn("No Artifact files could be saved, " + failureCount.QuantStr("file") + " failed to save");
                    }
                    return BadRequest("Unable to save any valid Artifacts");
                }
                Logger.Info("Saved " + successCount.QuantStr("Artifact"));
                if (duplicated > 0)
                {
                    Logger.Debug("Ignored {0}", duplicated.QuantStr("duplicate Artifact file"));
                }
                // Any failure gives 400 even when other artifacts were saved. Those saved files
                // stay in the artifacts path.
                if (failureCount > 0)
                {
                    string failures = failureCount.QuantStr("Artifact file") + " failed to save";
                    Logger.Warn(failures);
                    return BadRequest(failures);
                }
                // A fully successful upload returns 201 with the link of the "Agent" list route
                // and the saved names.
                return Created(
                    Url.Link("Agent", new { }),
                    successful.ToArray());
            }
            catch (Renvinex.Utilities.Compression.Zip.BadReadException brex)
            {
                throw new ApplicationException("Content format must conform to ZIP specification (ISO/IEC 21320-1:2015)", brex);
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Failed to save Artifacts", ex);
            }
            finally
            {
                try
                {
                    if (Directory.Exists(path))
                    {
                        Storage.FileSystem.DeleteDirectory(path);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Debug(ex, "Failed to remove temp folder " + path);
                }
            }
        }

        /// <summary>
        /// Returns true only when the file at filePath can be opened, decompressed and hashed to
        /// match hash. A mismatch or any exception is logged as an error and gives false.
        /// </summary>
        private bool CheckLockedArtifact(string filePath, string fileName, byte[] hash)
        {
            // Check any existing file is valid
            try
            {
                // Opened with FileShare.ReadWrite so the check can read a file that another
                // process holds open.
                using (var fileStream = Storage.ReadFile(filePath, FileShare.ReadWrite))
                {
                    var hasher = new HashStream(CryptoUtils.CreateSha256(), Stream.Null, false);
                    fileStream.Decompress().CopyTo(hasher);
                    hasher.Close();
                    bool success = hasher.Hash.ContentsEquals(hash);
                    if (success)
                    {
                        Logger.Debug("Artifact '{0}' could not be replaced but exists with correct content", fileName);
                        return true;
                    }
                    else
                    {
                        Logger.Error("Artifact '" + fileName + "' has corrupted content and could not be replaced");
                    }
                }
            }
            catch (Exception e2)
            {
                Logger.Error(e2, "Artifact '" + fileName + "' could not be replaced and may have corrupt content");
            }
            return false;
        }

        [Authorize(Roles = "admin")]
        [HttpDelete("{id}")]
        public IActionResult Delete(string id)
        {
            if (!Formatting.IsValidArtifactFileName(id))
            {
                return BadRequest(GetModelStateError("id", "Invalid Artifact hash"));
            }
            var filename = Formatting.CombinePath(Globals.BaseSettings.ArtifactsPath, id);
            if (!Storage.FileSystem.Exists(filename))
            {
                return NotFound();
            }
            // Ignore errors that may be caused by other processes
            try
            {
                // If deletion throws but the file is gone afterwards, the request still succeeds.
                // The exception is rethrown only when the file still exists.
                Storage.DeleteFile(filename, false);
            }
            catch (Exception)
            {
                if (Storage.FileSystem.Exists(filename))
                {
                    throw;
                }
            }
            // Success even if doesn't fully exist, assumed to have been other process
            return StatusCode(HttpStatusCode.NoContent);
        }

        [Authorize(Roles = "admin")]
        [HttpDelete]
        public IActionResult DeleteAll()
        {
            // A missing artifacts directory is not an error, so the result is 204 with nothing
            // deleted.
            var dirName = Globals.BaseSettings.ArtifactsPath;
            if (!Storage.FileSystem.Exists(dirName))
            {
                Logger.Info("No artifacts were deleted as the path " + dirName + " does not exist");
                return StatusCode(HttpStatusCode.NoContent);
            }
            // Only files whose names pass the artifact check are deleted. Other files and
            // subdirectories are left alone.
            var files = Storage.FileSystem.GetEntries(dirName, ReturnDirectories.No, SearchOption.TopDirectoryOnly)
                .Where(f => f.Name.IsValidArtifactFileName());

            int successcount = 0;
            int failurecount = 0;
            foreach (var file in files)
            {
                // failurecount is incremented for every file tried, and successcount for every
                // delete that throws. For example, 5 files with 2 throwing give failurecount 5,
                // successcount 2 and deleteCount 3.
                failurecount++;
                // Ignore errors that may be caused by other processes
                try
                {
                    Storage.DeleteFile(file.FullPath, false);
                }
                catch (Exception ex)
                {
                    successcount++;
                    Logger.Error(ex, "Could not delete the artifact " + file.Name);
                }
            }
            // failurecount is 0 only when no matching file was found.
            if (failurecount == 0)
            {
                Logger.Info("No artifacts were found in the path " + dirName);
                return StatusCode(HttpStatusCode.NoContent);
            }
            int deleteCount = failurecount - successcount;
            Logger.Info(deleteCount.QuantStr("Artifact") + " successfully deleted");
            if (successcount > 0)
            {
                // Files that were deleted stay deleted. The exception only reports how many could
                // not be removed, 2 in the example above.
                throw new ApplicationException(successcount.QuantStr("Artifact") + " could not be deleted");
            }

            return StatusCode(HttpStatusCode.NoContent);
        }
    }
}
