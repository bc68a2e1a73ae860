using System.Collections.Generic;
using System.Threading.Tasks;

namespace Garmevan.StoragePlatform.AccountServer.Models.DbAccess
{
    /// <summary>Console users (the AccessUser set).</summary>
    public partial interface IAccessUserRepository : IDbRepository<AccessUsers>
    {
        /// <summary>The users of the tenant that log in through its identity provider (ProviderId set).</summary>
        Task<List<AccessUsers>> GetTenantImsUsers(int tenantId);
    }
}
