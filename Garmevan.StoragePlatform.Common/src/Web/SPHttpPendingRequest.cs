using System;
using System.IO;
using Garmevan.StoragePlatform.Common.Exceptions;
using Garmevan.StoragePlatform.Common.Interface;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Renvinex.Utilities.Streams;

namespace Garmevan.StoragePlatform.Common.Web
{
    /// <summary>
    /// A request that a proxy has sent to another server: the connection it was sent on, from which
    /// the response is read. Disposing it ends the request's dependency telemetry. As a transaction
    /// of a streamed upload, its caller marks it completed when all was written; disposing a completed
    /// one reads the remote server's answer and throws <see cref="RemoteServerException"/> for an error.
    /// </summary>
    public class SPHttpPendingRequest : ITransaction
    {
        private IOperationHolder<DependencyTelemetry> operationHolder;
        private SPHttpResult result;
        private SPHttpPendingRequest redirected;

        public SPHttpPendingRequest(IOperationHolder<DependencyTelemetry> operationHolder, Stream networkStream, string hostName, int port, string path)
        {
            this.operationHolder = operationHolder;
            NetworkStream = networkStream;
            HostName = hostName;
            Port = port;
            Path = path;
        }

        /// <summary>The connection; the body of a streamed request is written to it.</summary>
        public Stream NetworkStream { get; }

        public string HostName { get; }
        public int Port { get; }
        public string Path { get; }

        /// <summary>Set by the caller once the whole upload was written.</summary>
        public bool Completed { get; set; }

        /// <summary>
        /// Sends the same request to a redirect's location, or gives null where the location cannot be reached
        /// so; set by the proxy for requests without a body.
        /// </summary>
        public Func<string, SPHttpPendingRequest> Redirect { get; set; }

        /// <summary>
        /// Reads the response (once): the status line and headers, with the body as its stream. The
        /// telemetry records the status. With allowRedirects a 3xx response with a Location is followed.
        /// </summary>
        public SPHttpResult GetResponse(bool readHeadersOnly = false, bool allowRedirects = false)
        {
            if (result != null)
            {
                return result;
            }

            NetworkStream.Flush();
            result = new SPHttpResult(NetworkStream, null);
            if (operationHolder != null)
            {
                int status = (int)result.StatusCode;
                operationHolder.Telemetry.ResultCode = status.ToString();
                operationHolder.Telemetry.Success = status < 400;
            }

            int code = (int)result.StatusCode;
            if (allowRedirects && Redirect != null && code >= 300 && code < 400
                && result.ResponseHeaders.TryGetValue("Location", out string location) && !string.IsNullOrEmpty(location))
            {
                // The body of the redirect is skipped so that the connection can carry the next request.
                if (result.ContentLength > 0)
                {
                    result.ResponseStream.ReadBytes((int)result.ContentLength);
                }

                redirected = Redirect(location);
                if (redirected != null)
                {
                    result = redirected.GetResponse(readHeadersOnly, true);
                }
            }

            return result;
        }

        public void Dispose()
        {
            if (Completed && result == null)
            {
                Completed = false;
                GetResponse().ThrowIfError(Path);
            }
            redirected?.Dispose();
            if (operationHolder != null)
            {
                operationHolder.Dispose();
                operationHolder = null;
            }
        }
    }
}
