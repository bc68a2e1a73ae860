/*
 * Checks a bearer token against the session manager and turns the token session into a console
 * user. The token comes from the Authorization header or from the request's session. The session
 * lookup and TenantUserSessionHelper yield a tenant and user id, which must match a live, enabled
 * AccessUser row of that tenant. On success the call context gets the user's flags through
 * ASUserAuthentication.SetUser, and the thread principal is set.
 */
using System;
using System.Linq;
using System.Security.Principal;
using System.Threading;

using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.AccountServer.OpenIdConnect;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Exceptions;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Web;

using NLog;

namespace Garmevan.StoragePlatform.AccountServer.Authenticators
{
    /// <summary>
    /// Authenticates console users of a tenant by bearer token: the token (the "Authorization: Bearer" header, else
    /// the bearer token the request's session already carries) is the id of the token session that a sign-in at
    /// the tenant's identity provider left with the session manager. That session names the console user
    /// (<see cref="TenantUserSessionHelper"/>); an expired one means the sign-in has to be repeated.
    /// </summary>
    public class ASTokenAuthentication : ISPUserAuthentication
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly StoragePlatformEntities db;
        private readonly ISPSessionManager sessionManager;

        /// <summary>Creates the authenticator over the database and the session manager.</summary>
        public ASTokenAuthentication(StoragePlatformEntities db, ISPSessionManager sessionManager)
        {
            this.db = db;
            this.sessionManager = sessionManager;
        }

        /// <inheritdoc />
        public bool Authenticate(CallContext callContext)
        {
            // With no token, false is returned before any status code is touched.
            var token = GetToken(callContext);
            if (string.IsNullOrEmpty(token))
            {
                return false;
            }

            // From here on, every refusal or exception leaves 401 in place; only the success path
            // changes it to 200.
            if (callContext.Response != null)
            {
                callContext.Response.StatusCode = 401;
            }

            if (!sessionManager.TryGetSession(token, out var tokenSession))
            {
                logger.Debug("Unknown bearer token from {0}", callContext.RemoteAddress);
                return false;
            }

            // A known but expired session throws rather than returning false, so the caller can
            // tell "sign in again" apart from a bad token.
            if (tokenSession.Expire < DateTime.UtcNow)
            {
                throw new ImsSessionExpiredException();
            }

            int tenantId = 0;
            string nonce = null;
            ImsInfo imsInfo = null;
            Duende.IdentityModel.OidcClient.AuthorizeState state = null;
            int? userId = null;
            // Of the tenant properties filled in, only tenantId and userId are used. A session
            // without a user id is an error, not a plain refusal.
            if (!new TenantUserSessionHelper(tokenSession).TryGetTenantProperties(ref tenantId, ref nonce, ref imsInfo, ref state, ref userId) || userId == null)
            {
                throw new ASTokenAuthenticationException("The bearer token session does not name a user");
            }

            var id = userId.Value;
            var user = db.AccessUser.FirstOrDefault(u => u.Id == id && !u.Deleted);
            // The user's TenantId is nullable. A user with no tenant never equals tenantId, so
            // that user is refused as well.
            if (user == null || user.Disabled || user.TenantId != tenantId)
            {
                logger.Warn("Bearer token of user {0} refused from {1}", userId, callContext.RemoteAddress);
                return false;
            }

            ASUserAuthentication.SetUser(callContext, user);
            callContext.UserName = user.Name;
            // A token that came in the header is stored on a session that has none, so later
            // requests on that session authenticate without the header.
            if (callContext.Session != null && !callContext.Session.HasBearerToken)
            {
                callContext.Session.BearerToken = token;
            }

            if (callContext.Response != null)
            {
                callContext.Response.StatusCode = 200;
            }

            // The principal's roles are those of the call context after SetUser.
            Thread.CurrentPrincipal = new GenericPrincipal(new GenericIdentity(user.Name), callContext.Roles);
            callContext.Populated = true;
            return true;
        }

        private static string GetToken(CallContext callContext)
        {
            if (callContext.Request?.RequestHeaders != null &&
                callContext.Request.RequestHeaders.TryGetValue("Authorization", out string authorization) &&
                authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                // The "Bearer " prefix is matched without regard to case; the token is the rest of
                // the header, trimmed.
                return authorization.Substring("Bearer ".Length).Trim();
            }

            return callContext.Session?.BearerToken;
        }
    }
}
