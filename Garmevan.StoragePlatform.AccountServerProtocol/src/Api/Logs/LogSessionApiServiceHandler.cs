/*
 * Handles log API requests whose first path level is "session". It reads the "server" query
 * parameter, asks the log session service for a session on that server, and serializes the result
 * in the caller's Accept format with status 201. Every other level is passed to the base log
 * handler.
 */
#region

using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Api.Logs;
using Garmevan.StoragePlatform.Common.Web;
using Renvinex.Utilities.Exceptions;

#endregion

namespace Garmevan.StoragePlatform.AccountServerProtocol.Api.Logs
{
    public class LogSessionApiServiceHandler : LogApiServiceHandler
    {
        private readonly ILogSessionApiService _logSessionApiService;

        public LogSessionApiServiceHandler(ILogSessionApiService logApiService) : base(logApiService)
        {
            _logSessionApiService = logApiService;
        }

        public override bool HandleRequest(CallContext callContext, SPHttpRequest httpRequest, SPHttpResponse httpResponse)
        {
            // first cancel the default ouput with use of the class
            httpResponse.ContentType = null;
            httpResponse.OutputStream = null;

            string nextLevel = httpRequest.RequestLevels[0];
            if (nextLevel == "session")
            {
                //Get session information
                // first find server
                if (!callContext.Request.QueryParams.TryGetValue("server", out var storageServer))
                {
                    // Only a missing parameter fails here. A parameter that is present but empty
                    // reaches the service, which throws ArgumentException instead.
                    throw new HttpException(400, "Server address not specified");
                }

                var logSession = _logSessionApiService.GetLogSessionOnSS(storageServer);

                httpResponse.Serialize(logSession, httpRequest.Accept);
                // The status is set after serialization, so a failure during Serialize leaves it
                // unchanged.
                httpResponse.StatusCode = 201;
            }
            else
            {
                return base.HandleRequest(callContext, httpRequest, httpResponse);
            }

            // The session branch reports true, and other levels return whatever the base handler
            // reports.
            return true;
        }
    }
}
