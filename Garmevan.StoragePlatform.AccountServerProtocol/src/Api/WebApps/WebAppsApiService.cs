/*
 * Builds a Search Portal link for a signed-in caller. It requests tokens from the identity server
 * with the caller's credentials, then stores the access token, refresh token and group name on the
 * caller's session. It also creates a second, rolling session that points back to the caller's
 * session by id. The returned URL carries only that second session's id.
 */
using Garmevan.StoragePlatform.AccountServer;
using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Interface;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net;
using Renvinex.Utilities.Exceptions;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Api.WebApps
{
    public class WebAppsApiService : IWebAppsApiService
    {
        /// <summary>
        /// Created on first use and reused by later calls on this instance, so it cannot be
        /// readonly.
        /// </summary>
        private IIdentityServerServiceApi _identityService;

        private readonly int _sessionTimeout;

        private ISPSessionManager SessionManager { get; }

        private IIdentityServerHelper IdentityServiceHelper { get; }

        public WebAppsApiService(ISPSessionManager sessionManager, 
            IIdentityServerHelper identityServerHelper)
        {
            SessionManager = sessionManager;
            IdentityServiceHelper = identityServerHelper;

            // Read once at construction; it is used as minutes through TimeSpan.FromMinutes below.
            _sessionTimeout = ASGlobals.Settings.RollingSessionTtl;
        }

        public string GetSearchPortalUrl(CallContext callContext, string groupGuid, string groupName, string platformKey)
        {
            if (_identityService == null)
            {
                _identityService = IdentityServiceHelper.CreateIdentityServerEndpoint(ASGlobals.Settings);

                // A null endpoint is reported as 502 Bad Gateway; the field stays null, so the
                // next call tries again.
                if (_identityService == null) throw new HttpException((int)HttpStatusCode.BadGateway,
                    "IdentityServer settings have not been configured");
            }

            var portalWebAppSession = callContext.Session;

            var username = callContext.UserName;
            var password = callContext.Password;
            // Asking for offline_access in the scope, as OAuth defines, is what yields the
            // refresh_token read below.
            var tokenResponse = _identityService.GetToken(username, password, "searchportal offline_access", platformKey, groupGuid, groupName, portalWebAppSession.Id.ToString());

            var searchPortalSession = SessionManager.CreateSession(HttpSessionType.Session, TimeSpan.FromMinutes(_sessionTimeout), callContext, checkForPassword: false);
            if (callContext.Session.Properties == null)
            {
                callContext.Session.Properties = new Dictionary<string, string>();
            }

            // JObject.GetValue returns null for a missing key, so ToString throws if the response
            // lacks either token.
            callContext.Session.Properties["Token"] = tokenResponse.GetValue("access_token").ToString();
            callContext.Session.Properties["RefreshToken"] = tokenResponse.GetValue("refresh_token").ToString();
            callContext.Session.Properties["Group"] = groupName;
            callContext.Session.SaveSession();

            searchPortalSession.Properties = new Dictionary<string, string>
            {
                { "Session", portalWebAppSession.Id.ToString() }
            };
            searchPortalSession.SaveSession();

            // Insert url protocol if not provided
            var url = ASGlobals.Settings.SearchPortalUrl.TrimEnd('/');
            if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                url = "https://" + url;
            }

            // The link gives only the new session's id; that session's Session property leads back
            // to the tokens on the caller's session.
            return $"{url}/?session={searchPortalSession.Id}";
        }
    }
}
