/*
 * Routes a request for task activity to one of four views of the injected activity service and
 * serializes the chosen result as the Accept header asks. Admins may reach every view, while any
 * other caller gets 403 unless it asks for the legacy list. Only the root level is served, and any
 * deeper path is answered 404 and returns false.
 */
using System;
using System.Net;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Web;

namespace Garmevan.StoragePlatform.StorageServerProtocol.Api.activity
{
    /// <summary>
    /// Serves /api/activity: the summary, the bare text form, and the detailed and legacy lists.
    /// </summary>
    public class SSActivityApiServiceHandler : IRestHandler
    {
        private readonly IActivityApiService _ssActivityApiService;

        public SSActivityApiServiceHandler(IActivityApiService ssActivityApiService)
        {
            _ssActivityApiService = ssActivityApiService;
        }

        public bool HandleRequest(CallContext callContext, SPHttpRequest httpRequest, SPHttpResponse httpResponse)
        {
            // Non-admins may only read the legacy list at the root path.
            if (!callContext.Admin)
            {
                // RequestLevels[0] is empty for the root path, and the format test is exact and
                // case-sensitive, so format=Legacy from a non-admin is refused.
                if (httpRequest.RequestLevels[0] != "" ||
                    !httpRequest.QueryParams.TryGetValue("format", out string format) ||
                    format != "legacy")
                {
                    httpResponse.StatusCode = (int)HttpStatusCode.Forbidden;
                    return true;
                }
            }

            // The response starts with no content type and no output stream, and Serialize then
            // fills it from the chosen result.
            httpResponse.ContentType = null;
            httpResponse.OutputStream = null;

            switch (httpRequest.RequestLevels[0])
            {
                case "":
                    // Without a format parameter, requested stays null, matches neither named view
                    // and falls through to the Accept test.
                    httpRequest.QueryParams.TryGetValue("format", out string requested);
                    // A named format wins over Accept: format=detailed with Accept text/plain
                    // still returns the detailed list. Without a known format, an Accept that
                    // starts with text/plain in any case picks the bare form.
                    if (requested == "detailed")
                        httpResponse.Serialize(_ssActivityApiService.GetTaskActivityDetail(callContext), httpRequest.Accept);
                    else if (requested == "legacy")
                        httpResponse.Serialize(_ssActivityApiService.GetLegacyTaskActivityDetail(callContext), httpRequest.Accept);
                    else if (httpRequest.Accept != null && httpRequest.Accept.StartsWith("text/plain", StringComparison.OrdinalIgnoreCase))
                        httpResponse.Serialize(_ssActivityApiService.GetTaskActivityBare(), httpRequest.Accept);
                    else
                        httpResponse.Serialize(_ssActivityApiService.GetTaskActivity(), httpRequest.Accept);
                    break;

                default:
                    httpResponse.StatusCode = (int)HttpStatusCode.NotFound;
                    httpResponse.StatusDescription = "Operation Not Found: " + httpRequest.Path;
                    // Unlike the 403 above, which returns true, an unknown path returns false.
                    return false;
            }

            return true;
        }
    }
}
