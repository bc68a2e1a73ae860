/*
 * Sends account data to endpoints under "/sys/accounts/data/" through BaseProxy requests.
 * SaveAccountFiles opens an unbounded PUT and hands the caller a stream over it, while SaveTarFile
 * streams a whole tar file and waits for the reply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Comm.Sys.Accounts.Data;
using Garmevan.StoragePlatform.Common.Web;
using Renvinex.Utilities.Strings;
using Renvinex.Utilities.Streams;

namespace Garmevan.StoragePlatform.Common.Sys.Accounts.Data
{
    public class TSDataServiceProxy : BaseProxy, ITSDataService
    {
        public TSDataServiceProxy(string hostName, int port, string userName, string password, bool useSsl = true) 
            : base("/sys/accounts/data/", hostName, port, userName, password, useSsl)
        {
        }

        public bool CommsTestFlag { get; set; }

        /// <summary>
        /// Starts sending account files: the caller writes the segments to the stream it gets back,
        /// and disposing the returned transaction completes the request.
        /// </summary>
        public ITransaction SaveAccountFiles(ref Stream segmentedDataStream)
        {
            // The request is not disposed here: the caller's writes go through the returned
            // stream, and the request must stay open until the transaction is disposed.
            SPHttpPendingRequest request = InitiateRequest("PUT", "files", requestMode: SPHttpRequestMode.Unbounded);
            segmentedDataStream = new SPHttpResultStream(request);
            return request;
        }

        public bool SaveTarFile(string fileName, Stream dataStream)
        {
            // Content-Length is taken from the stream's Length up front, so the stream must report
            // its length before copying starts.
            Dictionary<string, string> myHeaders = new Dictionary<string, string>
            {
                { "Content-Length", dataStream.Length.ToInvariantString() }
            };

            using (SPHttpPendingRequest req = InitiateRequest(HttpMethod.PUT, "tarfile/" + fileName, headers: myHeaders, processing: SPHttpRequestMode.Unbounded))
            {
                // The whole body is copied before GetResponse is called; the method only ever
                // returns true, so any failure leaves as an exception.
                dataStream.CopyTo(req.NetworkStream, null);

                req.GetResponse();

                return true;
            }
        }
    }
}
