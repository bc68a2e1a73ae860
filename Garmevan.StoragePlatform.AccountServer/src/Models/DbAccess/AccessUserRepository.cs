/*
 * Repository of console users over the shared entities context; its one query picks the users of a
 * tenant that have a provider.
 */
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace Garmevan.StoragePlatform.AccountServer.Models.DbAccess
{
    /// <summary>Console users (the AccessUser set).</summary>
    public partial class AccessUserRepository : DbRepository<AccessUsers>, IAccessUserRepository
    {
        /// <summary>Creates the repository over the context.</summary>
        public AccessUserRepository(StoragePlatformEntities context) : base(context)
        {
        }

        /// <inheritdoc />
        public Task<List<AccessUsers>> GetTenantImsUsers(int tenantId)
        {
            // Rows with a null ProviderId are left out; the list is read in one asynchronous query
            // and is empty when none match.
            return Set.Where(u => u.TenantId == tenantId && u.ProviderId != null).ToListAsync();
        }
    }
}
