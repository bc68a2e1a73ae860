/*
 * Fetches tokens from an identity server's connect/token endpoint using the password grant. The
 * constructor fixes the endpoint address and the client credentials. GetToken builds a password
 * request that carries four extra parameters, sends it over one shared HttpClient and blocks until
 * the answer arrives. It then either throws an HttpException with status 502 or returns the parsed
 * JSON body.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;

using Duende.IdentityModel.Client;

using Garmevan.StoragePlatform.Common.Interface;

using Newtonsoft.Json.Linq;

using Renvinex.Utilities.Exceptions;

namespace Garmevan.StoragePlatform.AccountServer
{
    /// <summary>
    /// The token endpoint (connect/token) of an identity server: a password grant for the user, with the platform key,
    /// the group and the caller's session as extra parameters.
    /// </summary>
    public class IdentityServerServiceApi : IIdentityServerServiceApi
    {
        /// <summary>
        /// Static, so every instance sends through the same HttpClient and reuses its connections
        /// rather than opening a client per call.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient();

        private readonly string tokenEndpoint;
        private readonly string clientId;
        private readonly string clientSecret;

        public IdentityServerServiceApi(string baseUrl, string clientId, string clientSecret)
        {
            // TrimEnd drops any trailing slashes, so a base ending in "/" or "//" still gets
            // exactly one slash before connect/token.
            tokenEndpoint = baseUrl.TrimEnd('/') + "/connect/token";
            this.clientId = clientId;
            this.clientSecret = clientSecret;
        }

        /// <inheritdoc />
        public JObject GetToken(string username, string password, string scope, string platformKey, string groupGuid, string groupName, string session)
        {
            var request = new PasswordTokenRequest
            {
                Address = tokenEndpoint,
                ClientId = clientId,
                ClientSecret = clientSecret,
                UserName = username,
                Password = password,
                Scope = scope,
                Parameters = new Parameters(new Dictionary<string, string>
                {
                    { "platformKey", platformKey },
                    { "groupGuid", groupGuid },
                    { "groupName", groupName },
                    { "session", session }
                })
            };
            // GetAwaiter().GetResult() blocks the calling thread until the token response arrives.
            // A failure of the task surfaces as its own exception rather than wrapped in an
            // AggregateException.
            var response = httpClient.RequestPasswordTokenAsync(request).GetAwaiter().GetResult();
            if (response.IsError)
            {
                // Any error the token response reports becomes status 502, with the response's
                // error text appended to the message.
                throw new HttpException(502, "The identity server refused the token: " + response.Error);
            }

            // The whole raw JSON body goes back to the caller, not only the access token.
            return JObject.Parse(response.Raw);
        }
    }
}
