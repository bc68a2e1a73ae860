using System;
using System.Linq;
using System.Net;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Structs;
using Garmevan.StoragePlatform.Common.Web;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.Common.Api.Logs
{
    public class LogApiServiceHandler : IRestHandler
    {
        private readonly ILogApiService logApiService;

        public LogApiServiceHandler(ILogApiService logApiService)
        {
            this.logApiService = logApiService;
        }

        public virtual bool HandleRequest(CallContext callContext, SPHttpRequest httpRequest, SPHttpResponse httpResponse)
        {
            httpResponse.ContentType = null;
            httpResponse.OutputStream = null;

            string level0 = httpRequest.RequestLevels[0];

            // do we support this type of request?
            if (httpRequest.HttpMethod == "DELETE")
            {
                switch (level0)
                {
                    // /logs/active - Clear active log
                    case "active":
                        httpResponse.Serialize(logApiService.ClearActiveLogEntries(), httpRequest.Accept);
                        break;
                    default:
                        return false;
                }
            }
            else if (httpRequest.HttpMethod == "POST")
            {
                switch (level0)
                {
                    // /logs/active - set max log size
                    case "active" when httpRequest.RequestLevels.Length > 1:
                        {
                            int size = httpRequest.RequestLevels[1].ToInt();
                            httpResponse.Serialize(logApiService.SetActiveLogSize(size), httpRequest.Accept);
                            break;
                        }
                    default:
                        return false;
                }
            }
            else 
            {
                switch (level0)
                {
                    // /api/logs (GET)
                    case "":
                        httpResponse.Serialize(logApiService.GetLogSources(), httpRequest.Accept);
                        break;

                    // /logs/active - Get the Last Line number of the Active Log
                    case "active" when httpRequest.RequestLevels.Length == 1:
                        httpResponse.Serialize(logApiService.GetActiveLogLastLineNo(), httpRequest.Accept);
                        break;

                    default:
                        // /logs/{source} (GET)
                        if (httpRequest.RequestLevels.Length == 1)
                        {
                            httpResponse.Serialize(logApiService.GetLogEntries(httpRequest.RequestLevels[0]), httpRequest.Accept);
                        }
                        else
                        {
                            // /logs/{source}/{date}
                            if (httpRequest.RequestLevels.Length == 2)
                            {
                                httpResponse.OutputStream = logApiService.GetLogContents(Globals.CallContext, httpRequest.RequestLevels[0], httpRequest.RequestLevels[1]);
                                httpResponse.ContentType = logApiService.ContentType ?? "text/plain; encoding=UTF-8";
                            }
                        }
                        break;

                    // /logs/active/{line} - Return whatever we have (in HTML or Plaintext) from the requested line, blocking until new entries are available 
                    // /logs/active/{line}?contains=[|IsRegEx={Y|n}] - blocking method for searching an entire active log. Returns true only if the expression is defined and found.
                    case "active":
                    {
                            var fromLine = httpRequest.RequestLevels[1].ToInt();

                            // Did the user perhaps provide some search text?
                            if (httpRequest.QueryParams.TryGetValue("contains", out var textToMatch))
                            {
                                var isRegEx = httpRequest.QueryParams.Remove("IsRegEx"); // Anything defined here is taken as a regex (for as long as the user remembers to include it all the time!)

                                var found = logApiService.SearchActiveLog(fromLine, textToMatch, isRegEx);

                                // if multiple search terms are used then all of the provided terms must match
                                if (found && httpRequest.QueryParams.Any(queryParam => queryParam.Value.IsNullOrEmpty() && !logApiService.SearchActiveLog(fromLine, queryParam.Key, isRegEx)))
                                    found = false;

                                // A 200 OK is only returned when all the search terms were found in the log segment
                                if (found)
                                    return true;

                                // Otherwise, return a specific HTTP code when no textToMatch is found
                                // Internet Explorer doesn't like 204 No Content responses, but 404 works fine in Explorer.
                                httpResponse.StatusCode = (int)HttpStatusCode.NotFound;
                                httpResponse.StatusDescription = "Text not found in log";

                                break;
                            }

                            // Return the Log Entries, if any, for the specified line
                            if (httpRequest.Accept.StartsWith("text/html"))
                            {
                                httpResponse.OutputStream = logApiService.GetActiveLogEntriesAsHTML(fromLine);
                                httpResponse.ContentType = "text/html";
                            }
                            else if (httpRequest.Accept.StartsWith("text/plain"))
                            {
                                var log = logApiService.GetActiveLogEntries(fromLine).Select( info => info.GetFormattedMessage(Globals.MemLogger.Layout) );
                                httpResponse.Serialize(log.ToSingleLine(), httpRequest.Accept);
                                httpResponse.ContentType = "text/plain";
                            }
                            else 
                            { 
                                httpResponse.Serialize( logApiService.GetActiveLogEntries(fromLine), httpRequest.Accept);
                            }
                            httpResponse.ResponseHeaders["LastLineNo"] = Globals.MemLogger.LastLineNo.ToInvariantString();
                            break;
                    }
                }
            }
            return true;
        }
    }
}
