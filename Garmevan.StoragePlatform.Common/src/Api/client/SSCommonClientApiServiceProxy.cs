/*
 * Client proxy for the /api/client/ session calls. It authenticates either with a user name and
 * password or with an existing session. CreateSession builds a query string, POSTs it, and returns
 * the session only on 201 Created. Any other status becomes an HttpException built from the error
 * body when it parses, or from the status description when it does not. CloseSession sends a
 * DELETE and returns the server's boolean reply.
 */
using System;
using System.Net;
using System.Text;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Web;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Exceptions;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.Common.api.client
{
  /// <inheritdoc cref="ICommonClientApiService" />
  public class SSCommonClientApiServiceProxy : BaseProxy, ICommonClientApiService
  {
    /// <constructor />
    public SSCommonClientApiServiceProxy(string hostName, int port, string userName, string password, bool useSsl = true) : base("/api/client/", hostName, port, userName, password, useSsl)
    {
    }

    /// <constructor />
    public SSCommonClientApiServiceProxy(string hostName, int port, string session, bool useSsl = true) : base("/api/client/", hostName, port, session, useSsl)
    {
    }

    /// <inheritdoc />
    public bool CommsTestFlag { get; set; }

    /// <inheritdoc />
    public HttpSession CreateSession(CallContext callContext, TimeSpan timeToLive, HttpSessionType sessionType)
    {
      var requestString = new StringBuilder();
      requestString.Append("sessions?");

      // When the incoming request has query parameters, they are forwarded as they are and
      // sessionType is not sent. Otherwise the type comes from sessionType.
      if (callContext == null || callContext.Request.QueryParams.Count == 0)
      {
        requestString.Append("type=").Append(sessionType.ToString()).Append("&");
      }
      else
      {
        callContext.Request.QueryParams.ForEach(param =>
        {
          requestString.Append(param.Key).Append("=").Append(param.Value).Append("&");
        });
      }

      // A ttl forwarded from the request is kept. Otherwise minutes are truncated to an int, so 30
      // days gives ttl=43200 and 90 seconds gives ttl=1.
      if (!requestString.ToString().Contains("ttl="))
      {
        requestString.Append($"ttl={((int)timeToLive.TotalMinutes).ToInvariantString()}");
      }

      // The request asks for an XML reply, and the reply is deserialized below.
      using (var request = InitiateRequest("POST", requestString.ToString(), null, xmlAcceptHeader))
      {
        var response = request.GetResponse();
        if (response.StatusCode == HttpStatusCode.Created)
        {
          return response.Deserialize<HttpSession>();
        }

        SPHttpClientResponse spHttpClientResponse = null;
        try
        {
          spHttpClientResponse = response.Deserialize<SPHttpClientResponse>();
        }
        catch (Exception)
        {
          // ignored
        }

        if (spHttpClientResponse != null)
        {
          // Only the first error's message and code are carried into the exception.
          throw new HttpException((int)response.StatusCode, spHttpClientResponse.Errors[0].message, spHttpClientResponse.Errors[0].code);
        }

        // Fallback when the body is not a structured error response.
        throw new HttpException((int)response.StatusCode, response.StatusDescription, HttpExceptions.HttpError);
      }
    }

    /// <inheritdoc />
    public bool CloseSession(string sessionId)
    {
      using (var request = InitiateRequest("DELETE", "sessions/" + sessionId))
      {
        var response = request.GetResponse();
        return response.Deserialize<bool>();
      }
    }
  }
}
