/*
 * Serves one day's log files as the body of an HTTP response. The third segment of the request
 * path is parsed as a yyyy-MM-dd date. A LogFileZippedRepository rooted at the LogsFolder
 * environment variable then returns a content stream for the server name taken from the injected
 * IServerStatus. Any failure is logged and rethrown as ApplicationException, and a response stream
 * that was already assigned is disposed and cleared first.
 */
using NLog;
using System;
using System.Globalization;
using System.IO;
using Garmevan.StoragePlatform.Common.Api.Logs;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Properties;
using Garmevan.StoragePlatform.Common.Web;

namespace Garmevan.StoragePlatform.Common
{
    public class LogsHelper : ILogsHelper
    {
        private IServerStatus _serverStatus;

        public LogsHelper(IServerStatus serverStatus)
        {
            _serverStatus = serverStatus;
        }

        public void GetLogs(SPHttpRequest httpRequest, SPHttpResponse httpResponse)
        {
            // A path shaped like "/logs/<date>" splits into "", "logs" and the date, so fewer than
            // three parts means no date segment was sent.
            var parts = httpRequest.Path.Split('/');
            if (parts.Length < 3)
            {
                httpResponse.StatusCode = 400;
                httpResponse.StatusDescription = Resources.Log_date_not_specified;
                return;
            }

            try
            {
                // ParseExact throws FormatException for any other layout, which the catch below
                // logs and wraps.
                DateTime logDate = DateTime.ParseExact(parts[2], "yyyy-MM-dd", CultureInfo.InvariantCulture);

                var logsFolder = Environment.GetEnvironmentVariable("LogsFolder");
                // With no LogsFolder set, the method returns without setting a status or a stream.
                if (logsFolder == null)
                    return;
                var repo = new LogFileZippedRepository(logsFolder, "*.log")
                {
                    CustomHeaders = httpResponse.ResponseHeaders
                };

                string contentType = null;
                string contentDisposition;
                Stream stream;
                repo.GetContent(_serverStatus.ServerName, logDate, out contentDisposition, out stream, ref contentType);

                httpResponse.ContentType = contentDisposition;
                httpResponse.OutputStream = stream;
            }
            catch (Exception ex)
            {
                LogManager.GetCurrentClassLogger().Error(ex, Resources.Error_while_retrieving_logs + ex.Message);

                // Dispose and clear an assigned stream so the failed response does not carry it.
                if (httpResponse.OutputStream == null)
                    throw new ApplicationException(ex.Message, ex);

                httpResponse.OutputStream.Dispose();
                httpResponse.OutputStream = null;
                throw new ApplicationException(ex.Message, ex);
            }
        }
    }
}
