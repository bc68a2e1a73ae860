using Newtonsoft.Json;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Auth
{
    /// <summary>
    /// Information about a user discovered by entering username.
    /// Includes enough information to login the user into their tenant
    /// </summary>
    public class DiscoveredUser
    {
        /// <summary>
        /// A label which can be used as the hint for the username/email address of the discovered user
        /// </summary>
        [JsonProperty(PropertyName = "prompt_label")]
        public string PromptLabel { get; }

        /// <summary>
        /// The root Url of the tenant where the discovered user account is located
        /// </summary>
        [JsonProperty(PropertyName = "tenant_base_url")]
        public string TenantBaseUrl { get; }

        /// <summary>
        /// The name of the tenant where the discovered user account is located
        /// </summary>
        [JsonProperty(PropertyName = "tenant_name")]
        public string TenantName { get; }

        /// <summary>
        /// Serialized as password_required; its meaning comes from whoever builds the object.
        /// </summary>
        [JsonProperty(PropertyName = "password_required")]
        public bool PasswordRequired { get; }

        /// <summary>
        /// The properties have getters only, so every value must be passed in here. Nothing is
        /// checked, so null strings are stored and serialized as they are.
        /// </summary>
        public DiscoveredUser(string promptLabel, string tenantBaseUrl, string tenantName, bool passwordRequired)
        {
            PromptLabel = promptLabel;
            TenantBaseUrl = tenantBaseUrl;
            TenantName = tenantName;
            PasswordRequired = passwordRequired;
        }
    }
}
