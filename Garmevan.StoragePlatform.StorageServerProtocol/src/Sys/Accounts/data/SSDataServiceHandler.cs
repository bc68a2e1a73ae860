/*
 * Routes storage-data REST requests to an ISSDataService, using the second path level as the
 * operation name. HEAD, PUT and POST each have their own switch; every other HTTP method goes to a
 * shared switch of read operations. A recognised operation returns true and an unknown one returns
 * false. Upload operations hand the request stream to the service by reference. Streaming reads
 * write their headers through the response's callback and then mark the content as already
 * written. The comms test sets the service's test flag, calls each operation through a proxy to
 * this server, and builds a plain-text pass/fail report.
 */
using Garmevan.StoragePlatform.Comm.Sys.Accounts.Data;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Web;
using Garmevan.StoragePlatform.StorageServer;
using Garmevan.StoragePlatform.StorageServer.Tasks.Mirror;
using NLog;
using Renvinex.Utilities;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Streams;
using Renvinex.Utilities.Strings;
using Renvinex.Utilities.Cryptography;
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace Garmevan.StoragePlatform.StorageServerProtocol.Sys.accounts.data
{
    public class SSDataServiceHandler : IRestHandler
    {
        private readonly ISSDataService _dataService;
        private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        public SSDataServiceHandler(ISSDataService dataService)
        {
            _dataService = dataService;
        }

        public bool HandleRequest(CallContext callContext, SPHttpRequest httpRequest, SPHttpResponse httpResponse)
        {
            // Both are cleared up front, so operations that produce no body leave none; Serialize
            // and the streaming cases set their own output.
            httpResponse.ContentType = null;
            httpResponse.OutputStream = null;

            // Assumes at least two path levels; a shorter RequestLevels makes this index throw.
            string method = httpRequest.RequestLevels[1];
            if (httpRequest.HttpMethod == "HEAD")
            {
                switch (method)
                {
                    case "snapshots":
                        // HEAD on snapshots reports only the snapshot file length, with no body.
                        httpResponse.ContentLength = _dataService.GetSnapshotFileLength();
                        httpResponse.StatusCode = (int)HttpStatusCode.OK;
                        break;
                    default:
                        return false;
                }
                return true;
            }

            if (httpRequest.HttpMethod == "PUT")
            {
                switch (method)
                {
                    case "files":
                        Stream stream = httpRequest.InputStream;
                        // The stream is passed by ref, so the service may replace the local
                        // variable with a stream of its own.
                        _dataService.SaveAccountFiles(ref stream);
                        break;

                    case "memspeedtest":
                        _dataService.MemSpeedTest(httpRequest.InputStream);
                        break;

                    case "filespeedtest":
                        _dataService.FileSpeedTest(httpRequest.InputStream);
                        break;

                    case "dataindex":
                        Stream dataIndexStream = httpRequest.InputStream;
                        _dataService.SaveDataIndex(ref dataIndexStream);
                        break;

                    case "backupindexes":
                        Stream backupIndexStream = httpRequest.InputStream;
                        try
                        {
                            // The "generation" query parameter defaults to 1 when absent.
                            _dataService.SaveBackupIndexFiles(ref backupIndexStream, httpRequest.QueryParams.GetValueOrDefault("generation", 1));
                        }
                        catch (System.Exception)
                        {
                            //If a file failed to upload, disable "KeepAlive" to prevent continuing to the next HTTP request.
                            httpResponse.KeepAlive = false;
                            // Rethrowing keeps the original stack trace after KeepAlive has been
                            // turned off.
                            throw;
                        }
                        break;

                    case "briefcasefiles":
                        Stream briefcaseFilesStream = httpRequest.InputStream;
                        _dataService.SaveBriefCaseFiles(ref briefcaseFilesStream);
                        break;

                    case "datafiles":
                        Stream dataFilesStream = httpRequest.InputStream;
                        // The generic route saves generation 1 data files; "datafilesgen3" below
                        // is the same call with generation 3.
                        _dataService.SaveDataFiles(ref dataFilesStream, 1);
                        break;

                    case "datafilesgen3":
                        Stream gen3DataFilesStream = httpRequest.InputStream;
                        _dataService.SaveDataFiles(ref gen3DataFilesStream, 3);
                        break;

                    case "snapshots":
                        // The service's result is cast straight to the numeric HTTP status code.
                        httpResponse.StatusCode = (int)_dataService.UploadSnapshot();
                        break;

                    default:
                        return false;
                }
                return true;
            }

            if (httpRequest.HttpMethod == "POST")
            {
                switch (method)
                {
                    case "snapshots":
                        _dataService.ImportSnapshotUpload();
                        break;

                    default:
                        return false;
                }
                return true;
            }

            #region Method switch
            // Reached by GET and by any method other than HEAD, PUT or POST.
            switch (method)
            {
                case "version":
                    httpResponse.Serialize(_dataService.GetServerVersion(), httpRequest.Accept);
                    break;

                case "guid":
                    httpResponse.Serialize(_dataService.GetServerGuid(), httpRequest.Accept);
                    break;

                case "storage":
                    string type;
                    // Only a "type" parameter matching "mirror" under SameText selects mirror
                    // status; a missing or different value gives the regular status.
                    if (httpRequest.QueryParams.TryGetValue("type", out type) && type.SameText("mirror"))
                    {
                        httpResponse.Serialize(_dataService.GetMirrorDataStorageStatus(), httpRequest.Accept);
                    }
                    else
                    {
                        httpResponse.Serialize(_dataService.GetDataStorageStatus(), httpRequest.Accept);
                    }
                    break;

                case "missingfiles":

                    // The response is wrapped as a stream, so the service writes the missing-file
                    // list straight into the response body.
                    Stream outputStream = new SPHttpResponseStream(httpResponse);
                    _dataService.GetMissingFiles(ref outputStream);

                    break;

                case "missingdatafiles":
                    // The account GUID must be the third path level, as in
                    // ".../missingdatafiles/{guid}".
                    if (httpRequest.RequestLevels.Length < 3)
                    {
                        throw new ArgumentException("No account GUID specified", nameof(httpRequest));
                    }
                    var accountGuid = httpRequest.RequestLevels[2];
                    // The scan interval comes from the "interval" query parameter, defaulting to
                    // 5000.
                    int interval = httpRequest.QueryParams.GetValueOrDefault("interval", 5000);
                    // No real length is computed; Int64.MaxValue is set before the scan task
                    // writes the headers and streams its output.
                    httpResponse.ContentLength = Int64.MaxValue;

                    if (httpRequest.RequestHeaders.TryGetValue("DataKeyEnc", out string dataKeyEnc))
                    {
                        try
                        {
                            // The AES-GCM key is the SHA-256 hash of the UTF-8 text
                            // "{accountGuid}@{serverGuid}"; the base64 header is decoded,
                            // decrypted with it and cached per account.
                            var key = "{0}@{1}".FormatWith(accountGuid, Globals.BaseSettings.ServerGuid).ToUtf8().ToSHA256Hash();
                            SSGlobals.DataKeyCache[accountGuid] = dataKeyEnc.FromBase64().DecryptWithAesGCM(key);
                        }
                        catch (Exception e)
                        {
                            // A failed decryption is logged only at debug level, and the scan
                            // still runs without caching a key from this request.
                            _logger.Debug(e, $"Unable to decrypt data key: {e.Message}");
                        }
                    }
                    // The task is given the response's header-writing callback, so it writes the
                    // headers and gets the content stream itself; it is disposed when the block
                    // ends.
                    using (var task = new MirrorScanDataIndex(accountGuid, interval, httpResponse.WriteHeadersAndReturnContentStream))
                    {
                        task.Execute();
                        // The task's telemetry choice is copied onto the request.
                        if (task.HideTelemetry)
                        {
                            httpRequest.HideTelemetry = true;
                        }
                    }
                    // Set after the task finishes, because the task has already written the body
                    // through the callback.
                    httpResponse.ContentAlreadyWritten = true;

                    break;

                case "files":
                    using (Stream fileInfoStream = _dataService.GetAccountDirContents(httpRequest.InputStream))
                    {
                        // Length and the written flag are set before
                        // WriteHeadersAndReturnContentStream, since that call emits the headers.
                        httpResponse.ContentLength = Int64.MaxValue;
                        httpResponse.ContentAlreadyWritten = true;
                        fileInfoStream.CopyTo(httpResponse.WriteHeadersAndReturnContentStream());
                    }
                    break;

                case "commstest":
                    // The report from CommsTest is returned as plain text.
                    httpResponse.Serialize(CommsTest(), "text/plain;");
                    break;

                default:
                    return false;
            }
            #endregion

            return true;
        }



        /// <summary>
        /// Runs every ISSDataService call once, catching each failure separately so one error does
        /// not stop the rest, and returns one PASSED or FAILED line per call.
        /// </summary>
        private string CommsTest()
        {
            // Puts the shared service into test mode, so the calls below run its test-value
            // checks; the flag is cleared again at the end.
            _dataService.CommsTestFlag = true;

            var result = new StringBuilder();
            result.AppendLine("Testing calls on ISSDataService");
            // The proxy targets this server's public port with admin credentials, so each call
            // goes through the HTTP path back to this handler instead of calling _dataService
            // directly.
            using (var dataService = SPProxyFactory.Instance.GetProxy<ISSDataService>("localhost", Globals.BaseSettings.PublicPort, "admin", Globals.BaseSettings.AdminPass, SSGlobals.Settings.IntraPlatformSslOnly))
            {
                try
                {
                    result.AppendLine("GetServerVersion() PASSED : " + dataService.GetServerVersion());
                }
                catch (Exception e)
                {
                    result.AppendLine("GetServerVersion() FAILED: " + e.Message);
                };
                try
                {
                    result.AppendLine("GetServerGuid() PASSED: " + dataService.GetServerGuid());
                }
                catch (Exception e)
                {
                    result.AppendLine("GetServerGuid() FAILED: " + e.Message);
                };

                #region SaveAccountFiles()

                // Starts as null; each Save call assigns it through ref, and the same variable is
                // reused by every later upload test.
                Stream stream = null;
                try
                {
                    using (var trans = dataService.SaveAccountFiles(ref stream))
                    {
                        stream.Write(Constants.TestGuid.ToUtf8());
                        // Completed is set inside the using block, before the transaction is
                        // disposed.
                        trans.Completed = true;
                    }
                    result.AppendLine("SaveAccountFiles() PASSED: ");
                }
                catch (Exception e)
                {
                    result.AppendLine("SaveAccountFiles() FAILED: " + e.Message);
                }
                #endregion

                #region GetDataStorageStatus()

                try
                {
                    dataService.GetDataStorageStatus();
                    result.AppendLine("GetDataStorageStatus() PASSED: ");
                }
                catch (Exception e)
                {
                    result.AppendLine("GetDataStorageStatus() FAILED: " + e.Message);
                }
                #endregion

                #region GetMirrorDataStorageStatus()

                try
                {
                    var mirrorResult = dataService.GetMirrorDataStorageStatus();
                    // Besides passing, the mirror call reports the returned Accounts value.
                    result.AppendLine("GetMirrorDataStorageStatus() PASSED: Accounts=" + mirrorResult.Accounts);
                }
                catch (Exception e)
                {
                    result.AppendLine("GetMirrorDataStorageStatus() FAILED: " + e.Message);
                }

                #endregion

                #region SaveDataFiles()

                try
                {
                    // Generation 1 matches the "datafiles" route rather than "datafilesgen3".
                    int generation = 1;
                    using (var trans = dataService.SaveDataFiles(ref stream, generation))
                    {
                        stream.Write(Constants.TestGuid.ToUtf8());
                        trans.Completed = true;
                    }
                    result.AppendLine("SaveDataFiles() PASSED: ");
                }
                catch (Exception e)
                {
                    result.AppendLine("SaveDataFiles() FAILED: " + e.Message);
                }

                #endregion

                #region SaveDataIndex()

                try
                {
                    using (var trans = dataService.SaveDataIndex(ref stream))
                    {
                        stream.Write(Constants.TestGuid.ToUtf8());
                        trans.Completed = true;
                    }
                    result.AppendLine("SaveDataIndex() PASSED: ");
                }
                catch (Exception e)
                {
                    result.AppendLine("SaveDataIndex() FAILED: " + e.Message);
                }

                #endregion

                #region SaveBackupIndexFiles()

                try
                {
                    // Generation 1 is passed explicitly, the same value the "backupindexes" route
                    // uses when no query parameter is given.
                    using (var trans = dataService.SaveBackupIndexFiles(ref stream, 1))
                    {
                        stream.Write(Constants.TestGuid.ToUtf8());
                        trans.Completed = true;
                    }
                    result.AppendLine("SaveBackupIndexFiles() PASSED: ");
                }
                catch (Exception e)
                {
                    result.AppendLine("SaveBackupIndexFiles() FAILED: " + e.Message);
                }

                #endregion

                #region SaveBriefCaseFiles()

                try
                {
                    using (var trans = dataService.SaveBriefCaseFiles(ref stream))
                    {
                        stream.Write(Constants.TestGuid.ToUtf8());
                        trans.Completed = true;
                    }
                    result.AppendLine("SaveBriefCaseFiles() PASSED: ");
                }
                catch (Exception e)
                {
                    result.AppendLine("SaveBriefCaseFiles() FAILED: " + e.Message);
                }

                #endregion

                #region MemSpeedTest()
                try
                {
                    // The speed tests are fed a small in-memory body holding the test GUID bytes.
                    using (var inputStream = new MemoryStream(Constants.TestGuid.ToUtf8()))
                    {
                        dataService.MemSpeedTest(inputStream);
                    }
                    result.AppendLine("MemSpeedTest() PASSED: ");
                }
                catch (Exception e)
                {
                    result.AppendLine("MemSpeedTest() FAILED: " + e.Message);
                }

                #endregion

                #region FileSpeedTest()

                try
                {
                    using (var inputStream = new MemoryStream(Constants.TestGuid.ToUtf8()))
                    {
                        dataService.FileSpeedTest(inputStream);
                    }
                    result.AppendLine("FileSpeedTest() PASSED: ");
                }
                catch (Exception e)
                {
                    result.AppendLine("FileSpeedTest() FAILED: " + e.Message);
                }

                #endregion
            }

            // Clears test mode only after every check has run, so normal requests are no longer
            // validated against test values.
            _dataService.CommsTestFlag = false;
            return result.ToString();
        }

    }
}
