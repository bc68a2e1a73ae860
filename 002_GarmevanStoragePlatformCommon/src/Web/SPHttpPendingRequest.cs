using System;
using System.IO;
using Garmevan.StoragePlatform.Common.Interface;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;

namespace Garmevan.StoragePlatform.Common.Web
{
    /// <summary>
    /// A request that a proxy has sent to another server: the connection it was sent on, from which
    /// the response is read. Disposing it ends the request's dependency telemetry. As a transaction
    /// of a streamed upload, its caller marks it completed when all was written.
    /// </summary>
    public class SPHttpPendingRequest : ITransaction
    {
        private IOperationHolder<DependencyTelemetry> operationHolder;
        private SPHttpResult result;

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
        /// Reads the response (once): the status line and headers, with the body as its stream. The
        /// telemetry records the status.
        /// </summary>
        public SPHttpResult GetResponse(bool readHeadersOnly = false)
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

            return result;
        }

        public void Dispose()
        {
            if (operationHolder != null)
            {
                operationHolder.Dispose();
                operationHolder = null;
            }
        }
    }
}
