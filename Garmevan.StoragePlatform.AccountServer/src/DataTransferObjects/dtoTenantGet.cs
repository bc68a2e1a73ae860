using System.Collections.Generic;
using System.Linq;

using Garmevan.StoragePlatform.AccountServer.Models;

namespace Garmevan.StoragePlatform.AccountServer.DataTransferObjects
{
    /// <summary>A tenant as api/access/Tenants returns it; its client secret is never given out.</summary>
    public class dtoTenantGet
    {
        public dtoTenantGet()
        {
        }

        /// <summary>The tenant with its children; its identity provider settings only when includeImsInfo.</summary>
        public dtoTenantGet(Tenants tenant, IEnumerable<dtoTenantGet> children, bool includeImsInfo)
        {
            Id = tenant.Id;
            ParentId = tenant.ParentId;
            Name = tenant.Name;
            BaseUrl = tenant.BaseUrl;
            ExternalRef = tenant.ExternalRef;
            ImsEnabled = tenant.ImsEnabled;
            if (includeImsInfo)
            {
                OidDiscoveryUrl = tenant.OidDiscoveryUrl;
                ClientId = tenant.ClientId;
                ExtraOptions = tenant.ExtraOptions;
            }

            Children = children?.ToList();
        }

        public int Id { get; set; }

        public int? ParentId { get; set; }

        public string Name { get; set; }

        public string BaseUrl { get; set; }

        public string ExternalRef { get; set; }

        public bool ImsEnabled { get; set; }

        public string OidDiscoveryUrl { get; set; }

        public string ClientId { get; set; }

        public string ExtraOptions { get; set; }

        /// <summary>The tenants directly below it; null when not asked for.</summary>
        public List<dtoTenantGet> Children { get; set; }
    }
}
