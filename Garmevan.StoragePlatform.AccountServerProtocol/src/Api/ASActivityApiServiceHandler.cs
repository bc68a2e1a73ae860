/*
 * Routes REST calls for activity data to an IActivityApiService. Non-admin callers may only ask
 * for the root level with format=legacy; every other request from them gets 403. At the root
 * level, the format query value and then the Accept header choose detailed, legacy, plain-text or
 * summary output. The level "commstest" runs a proxy round-trip self-test. Any other level gets
 * 404 and returns false, so true means the request was handled, including when it was forbidden.
 */
#region Using directives

using System;
using System.IO;
using System.Linq;
using System.Text;
using Garmevan.StoragePlatform.Common;
using static Garmevan.StoragePlatform.Common.Globals;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Web;
using Garmevan.StoragePlatform.Common.Structs;
using Renvinex.Utilities.Strings;

#endregion

namespace Garmevan.StoragePlatform.AccountServerProtocol.Api
{
    public class ASActivityApiServiceHandler : IRestHandler
    {
        private readonly IActivityApiService _asActivityApiService;

        public ASActivityApiServiceHandler(IActivityApiService asActivityApiService)
        {
            _asActivityApiService = asActivityApiService;
        }

        public bool HandleRequest(CallContext callContext, SPHttpRequest httpRequest, SPHttpResponse httpResponse)
        {
            if (!callContext.Admin)
            {
                string format;
                // The short-circuit means format is read only after TryGetValue has found it.
                if (httpRequest.RequestLevels[0] != "" ||
                    !httpRequest.QueryParams.TryGetValue("format", out format) ||
                    format != "legacy")
                {
                    httpResponse.StatusCode = (int) StatusCodes.Forbidden;
                    // Returns true because the 403 is a complete answer, unlike the 404 path
                    // below.
                    return true;
                }
            }

            // Clears any content type and output stream before a branch writes the response.
            httpResponse.ContentType = null;
            httpResponse.OutputStream = null;

            switch (httpRequest.RequestLevels[0])
            {
                case "":
                    // The checks run in order: detailed, then legacy, then a text/plain Accept,
                    // then the summary. A format of "detailed" still wins when Accept is
                    // text/plain, and an unknown format value falls through to the Accept test.
                    if (httpRequest.QueryParams.ContainsKey("format") && httpRequest.QueryParams["format"] == "detailed")
                        httpResponse.Serialize(_asActivityApiService.GetTaskActivityDetail(callContext),
                            httpRequest.Accept);
                    else if (httpRequest.QueryParams.ContainsKey("format") &&
                             httpRequest.QueryParams["format"] == "legacy")
                        httpResponse.Serialize(_asActivityApiService.GetLegacyTaskActivityDetail(callContext),
                            httpRequest.Accept);
                    else if (httpRequest.Accept.StartsWith("text/plain",
                        StringComparison.OrdinalIgnoreCase))
                        httpResponse.Serialize(_asActivityApiService.GetTaskActivityBare(), httpRequest.Accept);
                    else
                        httpResponse.Serialize(_asActivityApiService.GetTaskActivity(), httpRequest.Accept);

                    break;

                case "commstest":
                    // Always sends plain text, whatever the Accept header asked for.
                    httpResponse.Serialize(CommsTest(callContext), "text/plain;");
                    break;

                default:
                    // The status description echoes the full request path, and false tells the
                    // caller the request was not handled.
                    httpResponse.StatusCode = (int) StatusCodes.NotFound;
                    httpResponse.StatusDescription = "Operation Not Found: " + httpRequest.Path;
                    return false;
            }
            
            return true;  
        }
        
        /// <summary>
        /// Calls GetTaskActivity on a proxy to localhost on the public port, signed in as admin
        /// with the configured admin password. The using block disposes the proxy. Any exception
        /// becomes a FAILED line with its message instead of leaving the method.
        /// </summary>
        private string CommsTest(CallContext callContext)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Testing calls on IActivityApiService");
            using (var proxy = SPProxyFactory.Instance.GetProxy<IActivityApiService>("localhost",
                                                                    BaseSettings.PublicPort,
                                                                    "admin",
                                                                    BaseSettings.AdminPass,
                                                                    true))
            {
                // GetTaskActivity()                
                try
                {
                    var result = proxy.GetTaskActivity();
                    // Enumeration happens inside the try, so errors raised while reading the
                    // results are also reported as FAILED.
                    sb.AppendLine("GetTaskActivity() PASSED : \n" + string.Join("\n", result.Select(x => x.ToString())));
                }
                catch (Exception ex)
                {
                    sb.AppendLine("GetTaskActivity() FAILED: " + ex.Message);
                }
            }
            return sb.ToString();
        }
    }
}
