/*
 * Builds a token client for the identity server named in the account server settings. It returns
 * null instead when the URL or the client id is empty.
 */
using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.Common.Interface;

namespace Garmevan.StoragePlatform.AccountServer
{
    /// <summary>Reaches the identity server of the settings (IdentityServerUrl, IdentityServerClientId/Secret).</summary>
    public class IdentityServerHelper : IIdentityServerHelper
    {
        /// <inheritdoc />
        public IIdentityServerServiceApi CreateIdentityServerEndpoint(ASSettings settings)
        {
            // Only the URL and the client id are checked, so an empty client secret still yields
            // an endpoint. Callers must handle the null result.
            if (string.IsNullOrEmpty(settings.IdentityServerUrl) || string.IsNullOrEmpty(settings.IdentityServerClientId))
            {
                return null;
            }

            return new IdentityServerServiceApi(settings.IdentityServerUrl, settings.IdentityServerClientId, settings.IdentityServerClientSecret);
        }
    }
}
