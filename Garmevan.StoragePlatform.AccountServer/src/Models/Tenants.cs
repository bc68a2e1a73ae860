using System;

namespace Garmevan.StoragePlatform.AccountServer.Models
{
    /// <summary>
    /// A tenant: a customer with its own console users and collections
    /// </summary>
    public class Tenants
    {
        /// <summary>Gets/sets Primary key</summary>
        public int Id { get; set; }

        /// <summary>Gets/sets Key of the parent tenant</summary>
        public Nullable<int> ParentId { get; set; }

        /// <summary>Gets/sets Unique name of the tenant</summary>
        public string Name { get; set; }

        /// <summary>Gets/sets Base URL of the tenant's console</summary>
        public string BaseUrl { get; set; }

        /// <summary>Gets/sets Reference in an outside system</summary>
        public string ExternalRef { get; set; }

        /// <summary>Gets/sets Users log in through the tenant's identity management system</summary>
        public bool ImsEnabled { get; set; }

        /// <summary>Gets/sets OpenID Connect discovery URL of the identity provider</summary>
        public string OidDiscoveryUrl { get; set; }

        /// <summary>Gets/sets Client id at the identity provider</summary>
        public string ClientId { get; set; }

        /// <summary>Gets/sets Client secret at the identity provider</summary>
        public string ClientSecret { get; set; }

        /// <summary>Gets/sets Extra options for the identity provider</summary>
        public string ExtraOptions { get; set; }
    }
}
