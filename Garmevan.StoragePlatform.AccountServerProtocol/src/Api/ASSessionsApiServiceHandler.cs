/*
 * Dispatches REST calls on the sessions endpoint by HTTP method to IASSessionsApiService, taking
 * its input from query parameters, the body and path levels and setting status codes on the
 * response. GET returns the current session or the user's sessions, PATCH extends the current
 * session, POST creates one, PUT adds properties or verifies account keys, and DELETE removes
 * another session. It returns false only for unrecognised methods.
 */
using System;
using System.Collections.Generic;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Web;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Strings;
using Strings = Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Api
{
    public class ASSessionsApiServiceHandler : IRestHandler
    {
        private readonly IASSessionsApiService sessionsApiService;

        public ASSessionsApiServiceHandler(IASSessionsApiService sessionsApiService)
        {
            this.sessionsApiService = sessionsApiService;
        }

        public bool HandleRequest(CallContext callContext, SPHttpRequest httpRequest, SPHttpResponse httpResponse)
        {
            switch (httpRequest.HttpMethod)
            {
                case "GET":
                    // An AssumedUser session is handled like having no session, so the caller gets
                    // the session list instead.
                    if (callContext.Session != null && callContext.Session.SessionType != HttpSessionType.AssumedUser)
                    {
                        // If we are logged on to a session (can't have a session with ASU against the session service itself)
                        // - that is we already have a session, get that dto as we don't need to access the session service for this
                        httpResponse.Serialize(callContext.Session.GetDto(true), httpRequest.Accept);
                    }
                    else
                    {
                        // If we aren't logged in to a session (or we are logged on with ASU), display all the active sessions for the user
                        httpResponse.Serialize(sessionsApiService.GetSessions(callContext), httpRequest.Accept);
                    }
                    break;
                case "PATCH":
                    // Extending a session needs a real, non-AssumedUser session; otherwise the
                    // request gets a 400.
                    if (callContext.Session == null || callContext.Session.SessionType == HttpSessionType.AssumedUser)
                    {
                        httpResponse.StatusCode = 400;
                        break;
                    }
                    try
                    {
                        // The new expiry is serialized in the round-trip "o" format, an ISO 8601
                        // timestamp.
                        var expiry = sessionsApiService.TouchSession(callContext.Session.Id.ToString());
                        httpResponse.Serialize(expiry.ToString("o"), httpRequest.Accept);
                    }
                    catch (KeyNotFoundException)
                    {
                        httpResponse.StatusCode = 404;
                    }
                    break;
                case "POST":
                    // Creation is refused when a session id was sent and the resolved session has
                    // no bearer token. Bearer-token sessions may create sessions, which lets
                    // once-off sessions copy their token.
                    if (!httpRequest.SessionId.IsNullOrEmpty() && callContext.Session?.HasBearerToken == false)
                    {
                        httpResponse.StatusCode = 403;
                        httpResponse.StatusDescription = "This call may not be done in the context of a session";
                        break;
                    }
                    HttpSessionType sessionType;
                    // The type is matched case-insensitively, so "Rolling" becomes Rolling. An
                    // unknown value must return instead of break, because a break would leave only
                    // the inner switch and sessionType would still be unassigned.
                    if (httpRequest.QueryParams.TryGetValue("type", out var queryVal))
                    {
                        switch (queryVal.ToLowerInvariant())
                        {
                            case "fixed":
                                sessionType = HttpSessionType.Fixed;
                                break;
                            case "rolling":
                                sessionType = HttpSessionType.Rolling;
                                break;
                            case "onceoff":
                                sessionType = HttpSessionType.OnceOff;
                                break;
                            default:
                                httpResponse.StatusCode = 403;
                                httpResponse.StatusDescription = "Session type not defined, valid options are: Fixed, Rolling or OnceOff";
                                return true;
                        }
                    }
                    else
                    {
                        httpResponse.StatusCode = 403;
                        httpResponse.StatusDescription = "Session type not defined, valid options are: Fixed, Rolling or OnceOff";
                        break;
                    }
                    // The ttl is given in minutes and defaults to 60, so ttl=15 gives a 15-minute
                    // TimeSpan.
                    var ttlInMins = httpRequest.QueryParams.GetValueOrDefault("ttl", 60);
                    var ttl = TimeSpan.FromMinutes(ttlInMins);
                    Dictionary<string, string> properties = null;
                    // The body is read only when it has content. Otherwise null properties are
                    // passed to the service.
                    if (httpRequest.ContentLength > 0)
                    {
                        properties = httpRequest.Deserialize<Dictionary<string, string>>(httpRequest.ContentType, false);
                    }

                    var sessionDto =  sessionsApiService.CreateSession(callContext, sessionType, ttl, properties);
                    // The 201 status is set before the DTO is serialized into the response.
                    httpResponse.StatusCode = 201;
                    httpResponse.Serialize(sessionDto, httpRequest.Accept);
                    break;

                case "PUT":
                    // Properties can be added only inside a real session. The early return true
                    // reports the request as handled with a 403.
                    if (callContext.Session == null || callContext.Session.SessionType == HttpSessionType.AssumedUser)
                    {
                        httpResponse.StatusCode = 403;
                        httpResponse.StatusDescription = "You may only add properties in the context of a session";
                        return true;
                    }
                    // An empty body is rejected with 400, because both branches below need the
                    // deserialized dictionary.
                    if (httpRequest.ContentLength == 0)
                    {
                        httpResponse.StatusCode = 400;
                        httpResponse.StatusDescription = "Invalid request, no content";
                        break;
                    }

                    var props = httpRequest.Deserialize<Dictionary<string, string>>(httpRequest.ContentType, false);
                    // When the first path level is "keys", the body is read as a map from account
                    // guid to key and sent to VerifyAccountKeys instead of being stored as session
                    // properties.
                    if (httpRequest.RequestLevels.Length > 0 && Strings.Comparison.SameText(httpRequest.RequestLevels[0], "keys"))
                    {
                        sessionsApiService.VerifyAccountKeys(callContext, props);
                        break;
                    }
                    // Properties are assigned when the session has none, merged otherwise, and
                    // then saved.
                    if (callContext.Session.Properties == null)
                    {
                        callContext.Session.Properties = props;
                    }
                    else
                    {
                        callContext.Session.Properties.Merge(props);
                    }
                    callContext.Session.SaveSession();
                    break;

                case "DELETE":
                    // The session id comes from the first path level. The caller's own session
                    // cannot be deleted, and the service ignores ids the caller does not own, with
                    // no change to the response.
                    if (httpRequest.RequestLevels.Length < 1)
                    {
                        httpResponse.StatusCode = 400;
                        httpResponse.StatusDescription = "Session Id not provided";
                        break;
                    }
                    var sessionId = httpRequest.RequestLevels[0];
                    if (callContext.Session != null && Strings.Comparison.SameText(callContext.Session.Id.ToString(), sessionId))
                    {
                        httpResponse.StatusCode = 400;
                        httpResponse.StatusDescription = "You may not delete you own session";
                        break;
                    }
                    sessionsApiService.DeleteSession(callContext, sessionId);
                    break;
                default:
                    // An unknown method gets a 404 and false, which tells the caller this handler
                    // did not handle the request.
                    httpResponse.StatusCode = 404;
                    httpResponse.StatusDescription = "Operation Not Found: " + httpRequest.Path;
                    return false;
            }
            return true;
        }
    }
}
