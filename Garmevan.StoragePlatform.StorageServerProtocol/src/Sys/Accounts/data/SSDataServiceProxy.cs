/*
 * Acts as a client proxy that sends HTTP requests under "/sys/accounts/data/" to a storage server,
 * for account file transfer, storage status, data-file listings, speed tests and snapshots. The
 * streaming upload methods start a request, give the caller an SPHttpResultStream over it through
 * the ref parameter, and return the request as the transaction, leaving it undisposed for the
 * caller to finish. The synchronous calls create, await and dispose their request inside the
 * method. GetDataFileList and GetAccountDirContents hand back the request's network stream for the
 * caller to read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Garmevan.StoragePlatform.Common;
using static Garmevan.StoragePlatform.Common.Globals;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Web;
using Garmevan.StoragePlatform.Comm.Sys.Accounts.Data;
using Garmevan.StoragePlatform.StorageServer;
using Garmevan.StoragePlatform.StorageServer.Structs;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.Strings;
using Renvinex.Utilities.Streams;

namespace Garmevan.StoragePlatform.StorageServerProtocol.Sys.Accounts.Data
{
    public class SSDataServiceProxy : BaseProxy, ISSDataService
    {
        public SSDataServiceProxy(string hostName, int port, string userName, string password, bool useSsl = true)
        : base("/sys/accounts/data/", hostName, port, userName, password, useSsl)
        {

        }

        public bool CommsTestFlag { get; set; }

        #region intra platform APIs

        public ITransaction SaveAccountFiles(ref Stream segmentedDataStream)
        {
            // IdleTimeout is ten times the intra-platform send timeout setting, sent as invariant
            // text; a setting of 30 gives "300".
            SPHttpPendingRequest request = InitiateRequest("PUT", "files",
                queryArgs: new Dictionary<string, string>{
                    { "IdleTimeout", (SSGlobals.Settings.IntraPlatformSendTimeout * 10).ToInvariantString() }
                });

            // The caller's stream reference is replaced, so whatever it pointed to before is
            // dropped; the caller writes the body into the new stream.
            segmentedDataStream = new SPHttpResultStream(request);

            return request;
        }

        public void GetMissingFiles(ref Stream fileNameStream)
        {
            // No transaction is returned here, so the request lives only through the stream handed
            // back.
            SPHttpPendingRequest request = InitiateRequest("GET", "missingfiles",
                verboseDependencies: BaseSettings.FilterVerboseDependencies);

            fileNameStream = new SPHttpResultStream(request);
        }

        public void MemSpeedTest(Stream stream)
        {
            using (SPHttpPendingRequest request = InitiateRequest("PUT", "memspeedtest",
                null, null, null, true, SPHttpRequestMode.Synchronous))
            {
                //Upload
                using (var wrapper = request.NetworkStream.AsyncWrite())
                {
                    // A limit of long.MaxValue copies the stream to its end, and the using block
                    // closes the write wrapper before the answer is read.
                    stream.CopyTo(wrapper, long.MaxValue);
                }
                //Get answer
                GetResponseIfNotCancelled(stream, request);
            }                   
        }

        /// <summary>
        /// Follows the same steps as MemSpeedTest but targets "filespeedtest".
        /// </summary>
        public void FileSpeedTest(Stream stream)
        {
            using (SPHttpPendingRequest request = InitiateRequest("PUT", "filespeedtest",
                null, null, null, true, SPHttpRequestMode.Synchronous))
            {
                //Upload
                using (var wrapper = request.NetworkStream.AsyncWrite())
                {
                    stream.CopyTo(wrapper, long.MaxValue);
                }
                //Get answer
                GetResponseIfNotCancelled(stream, request);
            }
        }

        public DataStorageStatus GetDataStorageStatus()
        {
            // Requests XML and deserializes the response body into the status object before the
            // request is disposed.
            using (SPHttpPendingRequest request = InitiateRequest("GET", "storage",
                null, xmlAcceptHeader, null, false, SPHttpRequestMode.Synchronous))
            {
                SPHttpResult result = request.GetResponse();

                return result.Deserialize<DataStorageStatus>();
            }
        }

        public DataStorageStatus GetMirrorDataStorageStatus()
        {
            // Differs from GetDataStorageStatus only by the type=mirror query in the path.
            using (SPHttpPendingRequest request = InitiateRequest("GET", "storage?type=mirror",
                null, xmlAcceptHeader, null, false, SPHttpRequestMode.Synchronous))
            {
                SPHttpResult result = request.GetResponse();

                return result.Deserialize<DataStorageStatus>();
            }
        }

        public ITransaction SaveDataIndex(ref Stream dataStream)
        {
            var request = InitiateRequest("PUT", "dataindex");
            dataStream = new SPHttpResultStream(request);
            return request;
        }

        public ITransaction SaveBackupIndexFiles(ref Stream dataStream, int generation)
        {
            // The generation is formatted with the invariant culture, so 2 becomes
            // "backupindexes?generation=2".
            var request = InitiateRequest("PUT", "backupindexes?generation=" + generation.ToInvariantString());
            dataStream = new SPHttpResultStream(request);
            return request;
        }

        public ITransaction SaveBriefCaseFiles(ref Stream dataStream)
        {
            var request = InitiateRequest("PUT", "briefcasefiles");
            dataStream = new SPHttpResultStream(request);
            return request; 
        }

        public Stream GetDataFileList(string accountGuid, int sendInterval = 0)
        {
            // The account GUID goes into the path as given; an interval is added only when
            // positive, so 15 gives "missingdatafiles/abc?interval=15" and 0 or less adds nothing.
            string uri = $"missingdatafiles/{accountGuid}";

            if (sendInterval > 0)
                uri += $"?interval={sendInterval.ToInvariantString()}";

            Dictionary<string, string> queryArgs = null;

            // The cached data key is sent only when an entry exists and is non-null; it is AES-GCM
            // encrypted under the SHA-256 hash of the UTF-8 text "accountGuid@MirrorServerGuid",
            // tying the key to that account and mirror pair.
            if (SSGlobals.DataKeyCache.TryGetValue(accountGuid, out var dataKeyRaw) && dataKeyRaw != null)
            {
                var key = (accountGuid + "@" + SSGlobals.Settings.MirrorServerGuid).ToUtf8().ToSHA256Hash();
                queryArgs = new Dictionary<string, string>
                {
                    { "DataKeyEnc", dataKeyRaw.EncryptWithAesGCM(key).ToBase64() }                
                };
            }

            var request = InitiateRequest("GET", uri,
                verboseDependencies: BaseSettings.FilterVerboseDependencies,
                queryArgs: queryArgs);

            // An error response throws with the URI for context; on success the request is left
            // open so the caller can read the body from its network stream.
            request.GetResponse().ThrowIfError(uri);

            return request.NetworkStream;
        }

        public ITransaction SaveDataFiles(ref Stream dataStream, int generation)
        {
            SPHttpPendingRequest request;

            // Any generation below 3, including 0 or negatives, uses "datafiles"; 3 and above uses
            // "datafilesgen3".
            if (generation < 3)
            {
                request = InitiateRequest("PUT", "datafiles");
            }
            else
            {
                request = InitiateRequest("PUT", "datafilesgen3");
            }

            dataStream = new SPHttpResultStream(request);
            return request;
        }

        public Stream GetAccountDirContents(Stream segmentedDataStream)
        {
            SPHttpPendingRequest request = InitiateRequest("GET", "files");

            // The whole segmented stream is sent as the request body before the response is
            // awaited; the response object itself is not checked here.
            segmentedDataStream.CopyTo(request.NetworkStream, long.MaxValue);
            request.GetResponse();

            return request.NetworkStream;
        }

        public long GetSnapshotFileLength()
        {
            // A HEAD request returns headers only, so ContentLength gives the snapshot size
            // without transferring it.
            using (SPHttpPendingRequest request = InitiateRequest("HEAD", "snapshots"))
            {
                return request.GetResponse().ContentLength;
            }
        }

        public HttpStatusCode UploadSnapshot()
        {
            // The status code is handed back for the caller to interpret.
            using (SPHttpPendingRequest request = InitiateRequest("PUT", "snapshots"))
            {
                return request.GetResponse().StatusCode;
            }
        }

        public void ImportSnapshotUpload()
        {
            using (SPHttpPendingRequest request = InitiateRequest("POST", "snapshots"))
            {
                // The response is read only to complete the exchange before the request is
                // disposed.
                request.GetResponse();
            }
        }

        #endregion
    }
}
