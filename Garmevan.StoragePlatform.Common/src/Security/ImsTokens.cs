/*
 * Immutable set of tokens received together: access, identity and refresh tokens, the access
 * token's expiry, and an optional authentication time.
 */
using System;

namespace Garmevan.StoragePlatform.Common.Security
{
    public class ImsTokens
    {
        public string AccessToken { get; }
        public string IdentityToken { get; }
        public string RefreshToken { get; }
        public DateTimeOffset AccessTokenExpiration { get; }
        public DateTimeOffset? AuthenticationTime { get; }

        /// <summary>
        /// Stores each argument exactly as given, with no validation, so null or empty tokens are
        /// kept as they are.
        /// </summary>
        public ImsTokens(string accessToken, string identityToken, string refreshToken, DateTimeOffset accessTokenExpiration, DateTimeOffset? authenticationTime)
        {
            AccessToken = accessToken;
            IdentityToken = identityToken;
            RefreshToken = refreshToken;
            AccessTokenExpiration = accessTokenExpiration;
            AuthenticationTime = authenticationTime;
        }
    }
}
