using System.Security.Cryptography.X509Certificates;
using System.IdentityModel.Tokens.Jwt;
using Microsoft.IdentityModel.Tokens;

namespace Renvinex.Utilities.Cryptography
{
    /// <summary>
    /// This utility class encodes and decodes JSON Web Tokens.
    /// </summary>
    public class SecurityTokens
    {
        /// <summary>
        /// Encodes a payload as a JSON Web Token (JWT), using SHA256 HMAC for signing.
        /// </summary>
        /// <param name="payload">The payload to be encoded.</param>
        /// <param name="secret">The secret to be used to sign the token.</param>
        /// <returns>The JWT as a string.</returns>
        public static string GetJSONWebToken(JwtPayload payload, byte[] secret)
        {
            var key = new SymmetricSecurityKey(secret);

            var signingCredentials = new SigningCredentials(
                    key,
                    "http://www.w3.org/2001/04/xmldsig-more#hmac-sha256",
                    "http://www.w3.org/2001/04/xmlenc#sha256");

            var header = new JwtHeader(signingCredentials);

            var token = new JwtSecurityToken(header, payload);
            return new JwtSecurityTokenHandler().WriteToken(token);
        }

        /// <summary>
        /// Encodes a payload as a JSON Web Token (JWT), using SHA256 HMAC for signing.
        /// </summary>
        /// <param name="payload">The payload to be encoded.</param>
        /// <param name="secret">The secret to be used to sign the token.</param>
        /// <returns>The JWT as a string.</returns>
        public static string GetJSONWebToken(JwtPayload payload, string secret)
        {
            var secretBytes = System.Text.Encoding.UTF8.GetBytes(secret);
            return GetJSONWebToken(payload, secretBytes);
        }

        /// <summary>
        /// Encodes a payload as a JSON Web Token (JWT), using SHA256 RSA for signing.
        /// </summary>
        /// <param name="payload">The payload to be encoded.</param>
        /// <param name="cert">The certificate to be used to sign the token.</param>
        /// <returns>The JWT as a string.</returns>
        public static string GetJSONWebToken(JwtPayload payload, X509Certificate2 cert)
        {
            var key = new X509SecurityKey(cert);

            var signingCredentials = new SigningCredentials(
                    key,
                    "RS256");

            var header = new JwtHeader(signingCredentials);

            var token = new JwtSecurityToken(header, payload);
            return new JwtSecurityTokenHandler().WriteToken(token);
        }

        /// <summary>
        /// Validates a string containing an encoded JSON Web Token (JWT) has been signed with a secret token.
        /// </summary>
        /// <param name="encodedToken">The encoded jwt token.</param>
        /// <param name="secret">The secret token used to encode the jwt token.</param>
        /// <returns>Returns an object contained the decoded token.</returns>
        public static JwtSecurityToken ValidateJSONWebToken(string encodedToken, string secret)
        {
            return ValidateJSONWebToken(encodedToken, System.Text.Encoding.UTF8.GetBytes(secret));
        }

        /// <summary>
        /// Validates a string containing an encoded JSON Web Token (JWT) has been signed with a secret token.
        /// </summary>
        /// <param name="encodedToken">The encoded jwt token.</param>
        /// <param name="secret">The secret token used to encode the jwt token.</param>
        /// <returns>Returns an object contained the decoded token.</returns>
        public static JwtSecurityToken ValidateJSONWebToken(string encodedToken, byte[] secret)
        {
            var key = new SymmetricSecurityKey(secret);

            var validationParameters = new TokenValidationParameters
            {
                // only the signature is validated
                ValidateIssuer = false,
                ValidateLifetime = false,
                ValidateAudience = false,
                ValidateActor = false,
                IssuerSigningKey = key
            };

            var handler = new JwtSecurityTokenHandler();
            handler.ValidateToken(encodedToken, validationParameters, out var rawValidatedToken);

            return (JwtSecurityToken)rawValidatedToken;
        }

        /// <summary>
        /// Validates a string containing an encoded JSON Web Token (JWT) has been signed with a certificate's private key.
        /// </summary>
        /// <param name="encodedToken">The encoded jwt token.</param>
        /// <param name="cert">The certificate used to encode the jwt token.</param>
        /// <returns>Returns an object contained the decoded token.</returns>
        public static JwtSecurityToken ValidateJSONWebToken(string encodedToken, X509Certificate2 cert)
        {
            var key = new X509SecurityKey(cert);

            var validationParameters = new TokenValidationParameters
            {
                // only the signature is validated
                ValidateIssuer = false,
                ValidateLifetime = false,
                ValidateAudience = false,
                ValidateActor = false,
                IssuerSigningKey = key
            };

            var handler = new JwtSecurityTokenHandler();
            handler.ValidateToken(encodedToken, validationParameters, out var rawValidatedToken);

            return (JwtSecurityToken)rawValidatedToken;
        }
    }
}
