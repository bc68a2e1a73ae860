/*
 * Moves aged data files from the .Global tree of the first storage volume to Azure Blob or S3
 * storage and replaces each local copy with a stub. Execute is the whole flow: it logs in under a
 * fixed system account and ends at once if that login fails, picks the default provider, then
 * works in two passes. The first pass collects candidate files while reporting progress by bucket
 * directory, and the second uploads them while reporting progress by bytes. Each uploaded file is
 * checked with HEAD requests against every returned location before the stub replaces it, and
 * stubbed files are marked Offline so later scans skip them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Garmevan.StoragePlatform.Common.Cloud.Storage;
using Garmevan.StoragePlatform.Common.Enums;
using static Garmevan.StoragePlatform.Common.Globals;
using Garmevan.StoragePlatform.StorageServer.SingleInstanceStorage;
using Microsoft.Extensions.DependencyInjection;
using Renvinex.StoragePlatform.Indexing;
using Renvinex.Utilities;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.FileSystem;
using Renvinex.Utilities.Streams;
using Renvinex.Utilities.Strings;
using Garmevan.StoragePlatform.Common.Structs;
using static Renvinex.Utilities.Dates;
using static Renvinex.Utilities.Storage;

namespace Garmevan.StoragePlatform.StorageServer.Tasks.Cloud
{
    public class StubGlobalFiles : BackgroundTask
    {
        // The number of buckets (65536 = 256 x 256)
        private const int BUCKET_COUNT = 65536;

        /// <summary>
        /// Keeps the name/value parameters read by Execute: FileName, FileAge, MinFileSize,
        /// MaxFileSize and MaxFailCount.
        /// </summary>
        public StubGlobalFiles(Dictionary<string, string> taskParams)
        {
            this.taskParams = taskParams;
        }

        public override string GetTaskDescription()
        {
            return "StubGlobal";
        }

        /// <summary>
        /// Builds the task from a task file through the base class and tags it as archive activity
        /// with the archive log color.
        /// </summary>
        public StubGlobalFiles(FileStream taskFile) : base(taskFile)
        {
            this.activityType = ActivityType.ARCHIVE;
            LogContext["color"] = BaseSettings.ArchiveColor;
        }

        public override void Execute()
        {
            // We do not want the "Done" messages we get from the BackgroundTask.
            // They are misleading and might give the impression that the task is running
            // when it is busy exiting...
            SkipDoneMessage = true;

            // The setting is only reported here; execution continues either way.
            if (!SSGlobals.Settings.StubGlobalFilesEnabled)
            {
                LogWarn("StubGlobalFiles is not enabled");
            }

            // Prepare and validate the stub file cache
            AccountGuid = "<System>_StubGlobal";
            // When the login returns false, the task logs that stubbing is already in progress and
            // ends as done without scanning.
            if (!activityManager.AccountLogin(activityType, this))
            {
                LogInfo("Stubbing of .Global files is already in progress");
                isTaskDone = true;
                return;
            }

            var providers = SSGlobals.Settings.StorageProviders;
            // A missing or empty provider list aborts with an exception before any file is
            // touched.
            if (providers == null || providers.Length == 0)
            {
                throw new ApplicationException("No default cloud StorageProviders were defined");
            }

            // We build the list of files we want to stub, and count the number of bytes we'll
            // scan, in the process.  (Yes, two birds...)
            // We have to do this first because we want to be able to accurately report
            // progress afterwards.
            IEnumerable<FileInformation> fileList;
            // Only the first storage volume's .Global directory is scanned.
            string srcDir = Formatting.CombinePath(SSGlobals.Settings.StorageVolumes[0], ".Global");
            int maxFailCount = taskParams.GetValueOrDefault<string>("MaxFailCount", 3);
            string byteOffsetParam;

            // Do we have a single file to stub or a list of files?
            if (taskParams.TryGetValue("FileName", out byteOffsetParam))
            {
                fileList = new List<FileInformation>() { FileSystem.GetEntry(byteOffsetParam) };
            }
            else
            {
                var fileAge = TimeSpan.FromDays(taskParams.GetValueOrDefault<string>("FileAge", SSGlobals.Settings.StubGlobalFileAge));
                var minFileSize = taskParams.GetValueOrDefault<string>("MinFileSize", SSGlobals.Settings.StubGlobalMinFileSize);
                var maxFileSize = taskParams.GetValueOrDefault<string>("MaxFileSize", SSGlobals.Settings.StubGlobalMaxFileSize);
                var now = DateTime.UtcNow;
                // Directories are kept only so the scan can report bucket progress. A file must
                // have a 52-character name with no extension, be older than FileAge days by
                // creation time, have a size above the minimum and at most the maximum, and not be
                // marked Offline. The query is lazy and runs during the scan loop.
                fileList = FileSystem.GetEntries(srcDir, ReturnDirectories.Yes, SearchOption.AllDirectories, null).Where(file => file.IsDirectory || (file.Name.Length == 52 && (now - file.CreationTimeUtc) > fileAge && file.Size > minFileSize && file.Size <= maxFileSize && file.ExtensionIs(string.Empty) && (file.Attributes & FileAttributes.Offline) == 0));
            }

            // With one provider, it is used whatever its id; with several, the one matching
            // DefaultStorageProviderId is used, or null if none matches.
            StorageProvider spd = (providers.Length == 1 ? providers[0] : providers.Where(p => p.ProviderId == SSGlobals.Settings.DefaultStorageProviderId).FirstOrDefault());
            if (spd == null)
            {
                isTaskDone = true;
                throw new ApplicationException("No default cloud StorageProvider was defined");
            }

            // Only AzureBlob and S3 pass; any other provider ends the task before scanning.
            switch (spd.Provider)
            {
                case CloudProvider.AzureBlob:
                case CloudProvider.S3:
                    break;

                default:
                    isTaskDone = true;
                    throw new NotImplementedException("Ony Azure Blob Storage and S3 are currently supported");
            }
            if (spd.Credentials.IsNullOrEmpty())
            {
                throw new NotImplementedException($"Credentials for storage provider '{spd.ProviderId}' has not been set");
            }

            var files = new List<FileInformation>();
            long totalSize = 0;

            message = "Scanning .Global files";
            // The scan's progress total is the bucket count, and it advances by bucket number
            // rather than by file.
            StartProgress(BUCKET_COUNT, true, Properties.Resources.file, true);
            showPosition = false;
            // Bucket numbers are 1-based. Entering .Global\01\00 takes the five characters "01\00"
            // after srcDir and gives 1*256+0+1 = 257, advancing the position by 257 minus the
            // previous number, so skipped buckets are counted too. .Global\xx alone is too short
            // to pass the length check.
            double subdirScanned = 1;
            foreach (FileInformation finfo in fileList)
            {
                // Termination is checked once per entry, and returning here leaves nothing
                // uploaded.
                if (Terminated)
                {
                    isTaskDone = true;
                    return;
                }

                string dirName = finfo.FullPath;
                if (finfo.IsDirectory)
                {
                    // Directory names are in the form .Global\xx\yy where xx and yy are hexadecimal
                    // digits.
                    // We only need to compute how many buckets were scanned.
                    if (dirName.Length - srcDir.Length > 5)
                    {
                        char[] delim = dirName.ToCharArray(srcDir.Length + 1, 5);
                        if (delim[2] == Path.DirectorySeparatorChar)
                        {
                            byte hi, loByte;
                            double subdirNumber;
                            hi = Conversion.HexToByte(delim, 0);
                            loByte = Conversion.HexToByte(delim, 3);
                            subdirNumber = hi * 256 + loByte + 1;
                            dataPosition += (long)(subdirNumber - subdirScanned);
                            subdirScanned = subdirNumber;
                        }
                    }
                    continue;
                }

                // Add it to our upload file list
                files.Add(finfo);
                totalSize += finfo.Size;
            }

            // With no candidate files, the task ends quietly as done.
            if (files.Count == 0)
            {
                isTaskDone = true;
                return;
            }

            SetMessageAndLog("Uploading " + files.Count.QuantStr("file") + " (" + totalSize.ToSizeString(true) + ") to " + spd.Provider.GetDescription());
            // Holds the progress position at the start of the current file; the Azure handler adds
            // the per-file byte count to it.
            var progressPos = 0L;

            EventHandler<long> lo;
            ICloudStorageProvider cloudLocation;

            switch (spd.Provider)
            {
                case CloudProvider.AzureBlob:
                    // Progress<long> raises ProgressChanged through the context captured at
                    // construction, or on the thread pool when there is none, so the handler runs
                    // apart from the upload call.
                    var abp = new Progress<long>();
                    lo = (sender, l) => {
                        // Azure reports bytes for the current file, so the position is the file's
                        // starting offset plus that count. A transfer in progress is stopped on
                        // cancellation through the token given to the provider.
                        dataPosition = progressPos + l;
                    };
                    abp.ProgressChanged += lo;
                    // The initial transfer size setting is in megabytes, so 4 becomes 4,194,304
                    // bytes, while the maximum transfer size is passed through as it stands.
                    cloudLocation = new AzureBlob(spd.BaseLocation, spd.Credentials, abp, CancellationTokenSource.Token)
                    {
                        MaximumConcurrency = SSGlobals.Settings.StubGlobalMaximumConcurrency,
                        MaximumRetries = SSGlobals.Settings.StubGlobalMaximumRetries,
                        InitialTransferSize = SSGlobals.Settings.StubGlobalInitialTransferSizeMB * 1048576,
                        MaximumTransferSize = SSGlobals.Settings.StubMaximumTransferSize
                    };
                    break;

                case CloudProvider.S3:
                    // S3 progress values go to AdvancePositionThreadSafe instead of being added to
                    // progressPos.
                    lo = (sender, l) => AdvancePositionThreadSafe(l);
                    var s3p = new Progress<long>();
                    s3p.ProgressChanged += lo;
                    cloudLocation = new S3Blob(spd.RegionEndpoint, spd.BaseLocation, spd.Credentials, s3p, CancellationTokenSource.Token);
                    break;

                default:
                    isTaskDone = true;
                    throw new NotImplementedException("Ony Azure Blob Storage and S3 are currently supported");
            }

            int successCount = 0;
            long successBytes = 0;
            int failedCount = 0;
            long failedBytes = 0;
            // Restarts the progress bar with the collected byte total, replacing the bucket-based
            // scan progress.
            StartProgress(totalSize, false, null, true);
            int failCount = 0;
            Stopwatch stopwatch = new Stopwatch();
            // One HttpClient serves every verification request in the loop and is disposed when
            // Execute returns.
            using var httpClient = new HttpClient();
            // Both are declared outside the loop, so each file's path through the try must set
            // them before they are read.
            CloudFileProperties cloudFileProps = null;
            bool uploaded = false;
            foreach (FileInformation fi in files)
            {
                string fullPath = fi.FullPath;
                // For .Global\xx\yy\name, bucket is the yy directory path, suffix is yy and prefix
                // is xx; the upload uses {prefix, suffix} as the remote path segments, matching
                // the local two-level layout.
                string bucket = Path.GetDirectoryName(fullPath);
                string suffix = Path.GetFileName(bucket);
                string prefix = Path.GetFileName(Path.GetDirectoryName(bucket));
                LogDebug($"Uploading {fullPath} to {spd.ProviderId}");
                message = $"Uploading file {successCount + failedCount + 1} of {files.Count}";

                // Snapshots the position at this file's start, so the Azure handler and the
                // success branch both measure from it.
                progressPos = dataPosition;

                // Starts as the scanned size and is replaced by the open stream's length, so it
                // matches what was actually read.
                long uploadedSize = fi.Size;

                // Upload
                try
                {
                    try
                    {
                        using (FileStream fs = Storage.ReadFile(fullPath, FileShare.Read))
                        {
                            uploadedSize = fs.Length;

                            var tHeader = new DataFileGen3(null, null, Thumbprint.Empty);
                            // Only the header is read, to tell an existing stub from a full data
                            // file.
                            tHeader.ReadHeaderFromStream(fs);
                            if (tHeader.IsStub)
                            {
                                LogDebug($"File is already a stub: {fullPath}");
                                // A file found already stubbed is not uploaded; uploaded = false
                                // puts it in the failed totals reported at the end.
                                uploaded = false;
                                cloudFileProps = null;
                                // The Offline attribute makes the scan filter exclude this file on
                                // later runs.
                                File.SetAttributes(fi.FullPath, FileAttributes.Offline);
                            }
                            else
                            {
                                stopwatch.Restart();

                                // Rewinds after the header read so the whole file, header
                                // included, is uploaded.
                                fs.SeekExactly(0);
                                // The provider hands back the resulting properties and the
                                // uploaded flag through out parameters.
                                cloudLocation.Upload(fs, new string[] { prefix, suffix }, fi.Name, out cloudFileProps, out uploaded);

                                stopwatch.Stop();
                            }
                        }

                        // The stub branch clears cloudFileProps, so only a file just passed to
                        // Upload reaches this point. The local file is replaced with a stub only
                        // after every returned location answers a HEAD request with success, and
                        // the preserve-chunk-index setting is passed through.
                        if (cloudFileProps != null)
                        {
                            LogDebug($"{fullPath} -> {cloudFileProps.Locations.ToCSV()}");
                            // Counted as Gen3 remote bytes written as soon as properties come
                            // back, before verification.
                            SSGlobals.DataFileIOStats.Gen3.Remote.IncBytesWritten(uploadedSize);

                            // Assign StorageProviderDescriptor info from the provider to the file
                            cloudFileProps.ProviderId = spd.ProviderId;
                            cloudFileProps.Provider = spd.Provider;

                            //  Verify that the file is on the cloud
                            foreach (var signedCloudUrl in cloudFileProps.Locations)
                            {
                                // Blocking on .Result keeps verification strictly sequential. A
                                // non-success status throws InvalidDataException, which is neither
                                // an IOException nor an Azure request failure, so it escapes both
                                // catch blocks and ends the run.
                                using (var request = new HttpRequestMessage(HttpMethod.Head, signedCloudUrl)) // HEAD
                                using (var response = httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).Result)
                                {
                                    logger.Trace("Verified stub file {0} at {1} status code {2}", fi, signedCloudUrl, response.StatusCode);
                                    if (!response.IsSuccessStatusCode)
                                    {
                                        throw new InvalidDataException($"File was uploaded to {spd.ProviderId} but could not verify that the file at {signedCloudUrl} exists");
                                    }
                                }
                            }

                            // replace with stub
                            DataFileGen3.ReplaceFileWithStub(fullPath, cloudFileProps, SSGlobals.Settings.StubGlobalPreserveChunkIndex);
                        }
                    }
                    catch (IOException e)
                    {
                        // An IOException anywhere in the block is logged at info level, and the
                        // file falls into the not-uploaded branch.
                        LogInfo($"Could not upload file {fullPath} to {spd.ProviderId}: {e.Message}");
                        uploaded = false;
                    }
                    if (uploaded)
                    {
                        // Update our progress meter to our byte position
                        dataPosition = progressPos + uploadedSize;
                        LogDebug("Sent {0} in {1}", uploadedSize.ToSizeString(true), Base.GetProgressTimeAndSpeed(stopwatch.Elapsed, uploadedSize, false));

                        successCount++;
                        successBytes += uploadedSize;

                        // Applies the same Offline marker as for existing stubs.
                        File.SetAttributes(fi.FullPath, FileAttributes.Offline);
                    }
                    else
                    {
                        // We did not send anything -- reduce the total to remove uploadedFileSize
                        total -= uploadedSize;
                        // With a 10 GB total, a 2 GB file that is not sent lowers the total to 8
                        // GB, so the remaining files can still bring the bar to its end.
                        failedCount++;
                        failedBytes += uploadedSize;
                    }
                    // Any file that finishes without an Azure request failure resets the
                    // consecutive-failure count, including files counted as failed.
                    failCount = 0;
                }
                catch (Azure.RequestFailedException e)
                {
                    // Only Azure's RequestFailedException is caught here. A file that fails this
                    // way is counted in neither total, and status 409 gets a fixed
                    // concurrent-modification message.
                    failCount++;
                    logger.Warn($"Could not upload {fi}: " + ((e.Status == 409) ? "The request failed due to a concurrent modification on the blob" : e.Message));
                    // With the default MaxFailCount of 3, three consecutive failures are logged
                    // and skipped, and the fourth rethrows and ends the run.
                    if (failCount > maxFailCount)
                    {
                        throw;
                    }
                }
            }
            StopProgress();
            if (successCount > 0)
            {
                // Elapsed time runs from the task start, so it includes scanning as well as
                // uploading, and it is zero if no start time was recorded.
                var timeSpan = (TaskStartTime.HasValue ? (DateTime.UtcNow - TaskStartTime.Value) : TimeSpan.Zero);
                LogInfo("Sent " + successCount.QuantStr("file") + "(" + successBytes.ToSizeString(true) + ") in " + TimePeriod(timeSpan));
            }
            if (failedCount > 0)
            {
                // failedCount covers files found already stubbed, files whose upload reported
                // nothing sent and files that hit an IOException.
                LogInfo(failedCount.QuantStr("file") + "(" + failedBytes.ToSizeString(true) + ") was already in cloud storage");
            }

            // Set on this normal end, as on the early returns above.
            isTaskDone = true;
        }
    }
}
