using Garmevan.StoragePlatform.AccountServer.DataAccess.Interfaces;

namespace Garmevan.StoragePlatform.AccountServer.DataAccess.Helpers
{
    /// <summary>Data access of the tenants (table Tenants).</summary>
    public class TenantDataAccess : ITenantDataAccess
    {
    }
}
