using System;

namespace Garmevan.StoragePlatform.AccountServer.OpenIdConnect
{
    /// <summary>The sessions a sign-in at a tenant's identity provider creates.</summary>
    public interface IOidcManager
    {
        /// <summary>Ends the bearer token session with the id.</summary>
        void DestroyBearerTokenSession(Guid sessionId);
    }
}
