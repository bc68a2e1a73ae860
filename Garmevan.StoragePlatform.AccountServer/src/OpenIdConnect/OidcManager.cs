/*
 * Ends the bearer token session of an identity provider sign-in by deleting it from the session
 * manager, under the session name SPHttpSession derives from the id.
 */
using System;

using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Web;

using NLog;

namespace Garmevan.StoragePlatform.AccountServer.OpenIdConnect
{
    /// <summary>Ends the sessions of identity provider sign-ins through the account server's session manager.</summary>
    public class OidcManager : IOidcManager
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly ISPSessionManager sessionManager;

        public OidcManager(ISPSessionManager sessionManager)
        {
            this.sessionManager = sessionManager;
        }

        /// <inheritdoc />
        public void DestroyBearerTokenSession(Guid sessionId)
        {
            // A false from DeleteSession, as for a session no longer there, only gets a debug
            // line; the caller gets no exception.
            if (!sessionManager.DeleteSession(SPHttpSession.GetSessionNameFromId(sessionId)))
            {
                logger.Debug("Bearer token session {0} was not found", sessionId);
            }
        }
    }
}
