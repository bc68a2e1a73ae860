/*
 * Reads and creates tenant rows: creation saves at once, while the lookups match by key, by base
 * URL in several spellings, or by parent and name, all as asynchronous Entity Framework queries.
 */
using System;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace Garmevan.StoragePlatform.AccountServer.Models.DbAccess
{
    /// <summary>Tenants (the Tenants set).</summary>
    public partial class TenantRepository : DbRepository<Tenants>, ITenantRepository
    {
        /// <summary>Creates the repository over the context.</summary>
        public TenantRepository(StoragePlatformEntities context) : base(context)
        {
        }

        /// <inheritdoc />
        public async Task<Tenants> CreateAsync(int? parentId, string name, string baseUrl, string externalRef, bool imsEnabled, string oidDiscoveryUrl, string clientId, string clientSecret, string extraOptions)
        {
            var tenant = Set.Add(new Tenants
            {
                ParentId = parentId,
                Name = name,
                BaseUrl = baseUrl,
                ExternalRef = externalRef,
                ImsEnabled = imsEnabled,
                OidDiscoveryUrl = oidDiscoveryUrl,
                ClientId = clientId,
                ClientSecret = clientSecret,
                ExtraOptions = extraOptions
            });
            // Saved here rather than left for the caller's next SaveChanges, so the tenant row is
            // written to the database by the time the returned task completes.
            await Context.SaveChangesAsync();
            return tenant;
        }

        /// <inheritdoc />
        public Task<Tenants> SingleOrDefaultAsync(Uri baseUrl)
        {
            // A list, not an array: EF6 cannot translate the span Contains that an array binds to.
            var urls = new System.Collections.Generic.List<string> { baseUrl.OriginalString, baseUrl.AbsoluteUri, baseUrl.AbsoluteUri.TrimEnd('/') };
            // Example: a URL given with no path has an AbsoluteUri ending in a slash, so the
            // trimmed third candidate still matches a row stored without one; if more than one row
            // matches, SingleOrDefaultAsync throws instead of choosing.
            return Set.SingleOrDefaultAsync(t => urls.Contains(t.BaseUrl));
        }

        /// <inheritdoc />
        public Task<string> GetTenantNameAsync(int tenantId)
        {
            return Set.Where(t => t.Id == tenantId).Select(t => t.Name).SingleOrDefaultAsync();
        }

        /// <inheritdoc />
        public Task<bool> DoesTenantWithNameExistAsync(int parentId, string name)
        {
            // ParentId is nullable, so top-level tenants, whose ParentId is null, never compare
            // equal to any parentId here.
            return Set.AnyAsync(t => t.ParentId == parentId && t.Name == name);
        }

        /// <inheritdoc />
        public Task<bool> DoesTenantExistAsync(string baseUrl)
        {
            return Set.AnyAsync(t => t.BaseUrl == baseUrl);
        }
    }
}
