using System;
using System.Threading.Tasks;

namespace Garmevan.StoragePlatform.AccountServer.Models.DbAccess
{
    /// <summary>Tenants (the Tenants set).</summary>
    public partial interface ITenantRepository : IDbRepository<Tenants>
    {
        /// <summary>Creates and saves a tenant under the parent.</summary>
        Task<Tenants> CreateAsync(int? parentId, string name, string baseUrl, string externalRef, bool imsEnabled, string oidDiscoveryUrl, string clientId, string clientSecret, string extraOptions);

        /// <summary>Returns the tenant whose base URL is the URL (with or without its closing slash), or null.</summary>
        Task<Tenants> SingleOrDefaultAsync(Uri baseUrl);

        /// <summary>Returns the name of the tenant, or null when there is none.</summary>
        Task<string> GetTenantNameAsync(int tenantId);

        /// <summary>True when the parent has a tenant of that name.</summary>
        Task<bool> DoesTenantWithNameExistAsync(int parentId, string name);

        /// <summary>True when a tenant has that base URL.</summary>
        Task<bool> DoesTenantExistAsync(string baseUrl);
    }
}
