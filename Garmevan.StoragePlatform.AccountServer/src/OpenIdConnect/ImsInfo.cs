namespace Garmevan.StoragePlatform.AccountServer.OpenIdConnect
{
    /// <summary>The identity management (OpenID Connect) settings of a tenant, as a tenant owner hands them in.</summary>
    public class ImsInfo
    {
        /// <summary>The discovery document URL of the identity provider.</summary>
        public string OidDiscoveryUrl { get; set; }

        /// <summary>The client id the tenant has at the provider.</summary>
        public string ClientId { get; set; }

        /// <summary>The client secret the tenant has at the provider.</summary>
        public string ClientSecret { get; set; }

        /// <summary>Further options of the provider.</summary>
        public string ExtraOptions { get; set; }
    }
}
