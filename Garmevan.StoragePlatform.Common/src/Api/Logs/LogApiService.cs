/*
 * Serves log data from two kinds of source: files on disk, reached through repositories keyed by
 * source name, and the in-memory "active" log held by Globals.MemLogger. The constructor registers
 * the file sources under the folder named by the LogsFolder environment variable, and GetSource
 * resolves a name or throws. Active-log reads block, checking once a second, until the requested
 * line exists or the server's cancellation token fires, then return entries as objects or as an
 * HTML page. GetLogContents parses a yyyy-MM-dd date, fetches that day's content and, when a
 * response object is present, fills in its headers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Net;
using System.Text;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Structs;
using NLog;
using NLog.Targets;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.Common.Api.Logs
{
    public class LogApiService : ILogApiService
    {
        /// <summary>
        /// Holds the content type from the most recent GetLogContents call; callers read it after
        /// that call returns.
        /// </summary>
        public string ContentType { get; set; }

        private readonly IServerStatus _serverStatus;
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The list of sources presently supported, with the magic "active" source representing the server's current log.
        /// </summary>
        private readonly Dictionary<string, ILogFileRepository> _sources = new Dictionary<string, ILogFileRepository>();

        public LogApiService(IServerStatus serverStatus)
        {
            _serverStatus = serverStatus;

            // LogFileRepository throws ArgumentNullException for a null base path, so construction
            // fails when this variable is unset.
            var logsFolder = Environment.GetEnvironmentVariable("LogsFolder");

            _sources.Add("info",   new LogFileRepository(logsFolder, "*Log*.log"));
            _sources.Add("error",  new LogFileRepository(logsFolder, "*Error*.log"));
            _sources.Add("zip",    new LogFileZippedRepository(logsFolder, "*.log"));
            // Registered with no repository so that GetLogSources lists it; its entries come from
            // Globals.MemLogger, not from files.
            _sources.Add("active", null);
        }

        public List<string> GetLogSources()
        {
            return _sources.Keys.ToList();
        }

        public bool SearchActiveLog(long fromLine, string text, bool isRegEx)
        {
            return Globals.MemLogger.Contains(fromLine, text, isRegEx);
        }

        public long GetActiveLogLastLineNo()
        {
            return Globals.MemLogger.LastLineNo;
        }

        public long ClearActiveLogEntries()
        {
            return Globals.MemLogger.Clear();
        }

        public long SetActiveLogSize(int size)
        {
            Globals.MemLogger.MaxTailLength = size;
            return Globals.MemLogger.MaxTailLength;
        }

        public IEnumerable<LogInfo> GetActiveLogEntries(long fromLine)
        {
            // Wait until new log events become available
            while (Globals.MemLogger.LastLineNo < fromLine && !_serverStatus.CancellationToken.IsCancellationRequested)
            {
                // WaitOne returns as soon as the token is cancelled, so shutdown ends the wait
                // without the full second passing, and the method then returns whatever entries
                // exist.
                _serverStatus.CancellationToken.WaitHandle.WaitOne(1000);
            }
            // Select is lazy, so the LogInfo objects are built only when the caller enumerates the
            // result.
            return Globals.MemLogger.GetMessages(fromLine - 1).Select( logEvent => new LogInfo(logEvent)
                                                    {
                                                        Message = logEvent.FormattedMessage,
                                                        Timestamp = logEvent.TimeStamp,
                                                        Level = logEvent.Level.ToString()
                                                    }
                );
        }

        public Stream GetActiveLogEntriesAsHTML(long fromLine)
        {
            // Wait until new log events become available
            while (Globals.MemLogger.LastLineNo < fromLine && !_serverStatus.CancellationToken.IsCancellationRequested)
            {
                _serverStatus.CancellationToken.WaitHandle.WaitOne(1000);
            }

            var logEvents = Globals.MemLogger.GetMessages(fromLine - 1);
            // The LastLineNo meta tag tells the client which line number to ask for on its next
            // poll.
            var themResultsInHTMLFormat = new StringBuilder("<html>\r\n" +
                                                            "<head><meta name=\"LastLineNo\" content=\"" + Globals.MemLogger.LastLineNo.ToString() + "\" /></head>\r\n" +
                                                            "<body style=\"font-family: tahoma,verdana,arial; font-size: 10pt;\">");

            if (logEvents != null)
            {
                foreach (var logEvent in logEvents)
                {
                    int color;

                    // Only Info events may carry their own colour, and the property value must be
                    // a boxed int or the cast throws InvalidCastException; every other level takes
                    // its colour from SPUtils.GetLogColor.
                    if (logEvent.Level == LogLevel.Info && logEvent.Properties.TryGetValue("color", out object colorinfo))
                        color = (int)colorinfo;
                    else
                        color = SPUtils.GetLogColor(logEvent.Level);

                    // Encoding the rendered message keeps any markup characters in log text from
                    // being read as HTML.
                    var logMessage = WebUtility.HtmlEncode(Globals.MemLogger.Layout.Render(logEvent));

                    // Only colour the text if some colour has been specified (don't force the colour true black!)
                    if (color > 0)
                        themResultsInHTMLFormat.AppendLine("<font color=\"" + (Renvinex.Utilities.ByteOrderConverter.Swap((uint)color) >> 8).ToString("X6") + "\">" + logMessage + "</font><br>");
                    else
                        themResultsInHTMLFormat.AppendLine(logMessage + "<br>");
                }
            }

            themResultsInHTMLFormat.AppendLine("</body></html>");

            return themResultsInHTMLFormat.ToString().ToStream();
        }

        /// <summary>
        /// Return the log files available from the given source.
        /// </summary>
        /// <returns>
        /// A serializable list <see cref="DataContracts.LogFile" />
        /// </returns>
        public List<DataContracts.LogFile> GetLogEntries(string source)
        {
            // Each call makes the repository rescan its folder, so the list reflects files added
            // or deleted since the last request.
            var logFiles = GetSource(source);
            return logFiles.GetAllLogFiles().ToList();
        }

        /// <summary>
        /// Get the contents of the log file of the given source for the given date
        /// </summary>
        public Stream GetLogContents(CallContext callContext, string source, string dateOrLineParam)
        {
            try
            {
                _logger.Debug("{0} logs being retrieved: {1}", source, dateOrLineParam);
                string filename = null;
                // Any value not exactly in yyyy-MM-dd form, such as a line number, throws
                // FormatException here and is reported below as "Invalid date format."
                var date = DateTime.ParseExact(dateOrLineParam, "yyyy-MM-dd", CultureInfo.InvariantCulture);
                var selectedLog = GetSource(source);

                // The server name is passed as a file name prefix; filename is passed by ref so a
                // repository can supply a download name.
                selectedLog.GetContent(_serverStatus.ServerName, date, out string contentType, out Stream content, ref filename);
                ContentType = contentType;

                var response = callContext.Response;
                // With no response object there are no headers to set, so the stream is returned
                // as it is.
                if (response == null)
                    return content;

                response.ResponseHeaders.Add("Server",
                        string.Format("{0}/{1} (Garmevan)",
                            _serverStatus.ServerName,
                            Globals.Version));
                response.ContentType = ContentType;

                // Length is read only for seekable streams, because reading it on a non-seekable
                // stream throws NotSupportedException.
                if (content.CanSeek)
                    response.ContentLength = content.Length;

                if (!string.IsNullOrEmpty(filename))
                    response.DownloadFileName = filename;

                return content;
            }
            catch (FormatException ex)
            {
                _logger.Error(ex, Properties.Resources.Error_while_retrieving_logs + ex.Message);
                throw new ApplicationException("Invalid date format.", ex);
            }
            catch (Exception ex)
            {
                // Unknown sources and missing log files land here and are rethrown as
                // ApplicationException carrying the original message.
                _logger.Error(ex, Properties.Resources.Error_while_retrieving_logs + ex.Message);
                throw new ApplicationException(ex.Message, ex);
            }
        }

        private ILogFileRepository GetSource(string source)
        {
            // Any unregistered name is rejected; "active" passes this check and returns null.
            if (!_sources.ContainsKey(source))
                throw new ApplicationException("Invalid source name.");
            return _sources[source];
        }
    }
}
