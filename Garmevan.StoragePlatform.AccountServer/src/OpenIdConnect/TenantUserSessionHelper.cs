using System.Collections.Generic;
using System.Globalization;

using Duende.IdentityModel.OidcClient;

using Garmevan.StoragePlatform.Common.Web;

using Newtonsoft.Json;

namespace Garmevan.StoragePlatform.AccountServer.OpenIdConnect
{
    /// <summary>
    /// Reads what a sign-in at a tenant's identity provider keeps in its bearer token session (the session's
    /// properties): the claims that name the user at the provider, and the tenant, nonce, provider settings, the
    /// state of the authorization request and the console user it stands for. Objects are kept as JSON.
    /// </summary>
    public class TenantUserSessionHelper
    {
        public const string ProviderIdKey = "ProviderId";
        public const string NameIdKey = "NameId";
        public const string TenantIdKey = "TenantId";
        public const string NonceKey = "Nonce";
        public const string ImsInfoKey = "ImsInfo";
        public const string InitialValuesKey = "InitialValues";
        public const string UserIdKey = "UserId";

        private readonly SPHttpSession session;

        public TenantUserSessionHelper(SPHttpSession session)
        {
            this.session = session;
        }

        private IDictionary<string, string> Properties => session?.Properties ?? new Dictionary<string, string>();

        /// <summary>The provider and the user's name id there; false when the session holds either not.</summary>
        public bool TryGetClaimsProperties(ref string providerId, ref string nameId)
        {
            if (!Properties.TryGetValue(ProviderIdKey, out var provider) || !Properties.TryGetValue(NameIdKey, out var name) ||
                string.IsNullOrEmpty(provider) || string.IsNullOrEmpty(name))
            {
                return false;
            }

            providerId = provider;
            nameId = name;
            return true;
        }

        /// <summary>A value the session keeps hidden (encrypted); false when the session holds it not.</summary>
        public bool TryGetHiddenProperty(string key, ref string value)
        {
            if (session == null || !session.HiddenProperties.TryGetValue(key, out var hidden))
            {
                return false;
            }

            value = hidden;
            return true;
        }

        /// <summary>
        /// The tenant (required), the once-off nonce, the provider settings, the state of the authorization request
        /// and the console user; false when the tenant is missing or a value does not read.
        /// </summary>
        public bool TryGetTenantProperties(ref int tenantId, ref string onceOffNonce, ref ImsInfo imsInfo, ref AuthorizeState initialValues, ref int? userId)
        {
            if (!Properties.TryGetValue(TenantIdKey, out var tenant) || !int.TryParse(tenant, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id))
            {
                return false;
            }

            int? user = null;
            if (Properties.TryGetValue(UserIdKey, out var userText) && !string.IsNullOrEmpty(userText))
            {
                if (!int.TryParse(userText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
                {
                    return false;
                }

                user = parsed;
            }

            try
            {
                imsInfo = Properties.TryGetValue(ImsInfoKey, out var ims) && !string.IsNullOrEmpty(ims) ? JsonConvert.DeserializeObject<ImsInfo>(ims) : null;
                initialValues = Properties.TryGetValue(InitialValuesKey, out var state) && !string.IsNullOrEmpty(state) ? JsonConvert.DeserializeObject<AuthorizeState>(state) : null;
            }
            catch (JsonException)
            {
                return false;
            }

            tenantId = id;
            onceOffNonce = Properties.TryGetValue(NonceKey, out var nonce) ? nonce : null;
            userId = user;
            return true;
        }
    }
}
