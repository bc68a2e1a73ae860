/*
 * Routes web-app REST requests, handling only POST to the search level, which it turns into a
 * Search Portal link. Before calling the service it checks that SearchPortalUrl is set, that the
 * caller has a session, and that groupName and groupGuid query parameters are present. It answers
 * 500, 403 or 400 respectively otherwise. Service failures become the HttpException's code, or
 * 500, with the message as status description. Returning true means the response is final; false
 * means this handler did not take the request.
 */
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Web;
using NLog;
using Renvinex.Utilities.Strings;
using System;
using System.Net;
using Renvinex.Utilities.Exceptions;
using Garmevan.StoragePlatform.AccountServer;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Api.WebApps
{
    public class WebAppsApiServiceHandler : IRestHandler
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private readonly IWebAppsApiService _service;

        public WebAppsApiServiceHandler(IWebAppsApiService service)
        {
            _service = service;
        }

        public virtual bool HandleRequest(CallContext callContext, SPHttpRequest httpRequest, SPHttpResponse httpResponse)
        {
            // Cleared first, so the error replies below carry only a status code and description.
            httpResponse.ContentType = null;
            httpResponse.OutputStream = null;

            var method = httpRequest.HttpMethod; // Http action specified from the caller
            // Only the first request level is examined; deeper levels are ignored.
            var level1 = httpRequest.RequestLevels[0]; // Level One directory
            switch (level1)
            {
                case "search":

                    switch (method)
                    {
                        case "POST":
                        {
                            // Checked before session and parameters, so a missing setting yields
                            // 500 even for a request that would fail validation.
                            if (ASGlobals.Settings.SearchPortalUrl.IsNullOrEmpty())
                            {
                                _logger.Error($"SearchPortalUrl setting has not been configured");

                                httpResponse.StatusCode = (int)HttpStatusCode.InternalServerError;
                                httpResponse.StatusDescription = $"SearchPortalUrl setting has not been configured";
                                return true;
                            }

                            var queryParams = httpRequest.QueryParams;
                            // No session means no signed-in caller; the 403 goes out without a
                            // description.
                            if (callContext.Session == null)
                            {
                                httpResponse.StatusCode = (int)HttpStatusCode.Forbidden;
                                return true;
                            }

                            // The parameters must be present but may be empty strings; the service
                            // gets them as given.
                            if (!queryParams.TryGetValue("groupName", out var groupName))
                            {
                                httpResponse.StatusCode = (int)HttpStatusCode.BadRequest;
                                httpResponse.StatusDescription = "Supply a 'groupName' query parameter";
                                return true;
                            }
                            if (!queryParams.TryGetValue("groupGuid", out var groupGuid))
                            {
                                httpResponse.StatusCode = (int)HttpStatusCode.BadRequest;
                                httpResponse.StatusDescription = "Supply a 'groupGuid' query parameter";
                                return true;
                            }

                            // The platform key is the first eight characters of the activation
                            // key, which must be at least that long; this Substring runs outside
                            // the try below.
                            var platformKey = ASGlobals.Settings.ActivationKey.Substring(0, 8);

                            string result;
                            try
                            {
                                result = _service.GetSearchPortalUrl(callContext, groupGuid, groupName, platformKey);
                            }
                            catch (HttpException e)
                            {
                                // HttpException carries its own status, such as 502 when identity
                                // settings are missing; it is caught before the general case.
                                _logger.Error(e, $"Http error while creating Search Portal Url: {e.Message}");

                                httpResponse.StatusCode = e.GetHttpCode();
                                httpResponse.StatusDescription = e.Message;
                                return true;
                            }
                            catch (Exception e)
                            {
                                // Any other failure, including a token response lacking a token,
                                // becomes 500 with the exception message.
                                _logger.Error(e, $"Error while creating Search Portal Url: {e.Message}");

                                httpResponse.StatusCode = (int)HttpStatusCode.InternalServerError;
                                httpResponse.StatusDescription = e.Message;
                                return true;
                            }

                            // Logged only on success, with user, remote address and group.
                            _logger.Info($"Created Search Portal Url for {callContext.UserName}@{callContext.RemoteAddress} for backup group {groupName}");

                            // The body is the bare URL string, with the request's Accept value
                            // passed to SetContent.
                            httpResponse.SetContent(result, httpRequest.Accept);

                            httpResponse.StatusCode = (int)HttpStatusCode.OK;

                            return true;
                        }
                        // Other methods on search, and any other first level, return false with no
                        // status set.
                        default:
                            return false;
                    }
                default:
                    return false;
            }
        }
    }
}
