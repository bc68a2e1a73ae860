using System.Threading.Tasks;

namespace Garmevan.StoragePlatform.AccountServer.Models.DbAccess
{
    /// <summary>The console users of tenants: who may put a user in a tenant, and moving a user into its tenant.</summary>
    public interface ITenantUserHelper
    {
        /// <summary>
        /// True when the user (of the tenant <paramref name="userTenantId"/>, or of none) may assign the tenant: a
        /// user of no tenant may assign any, a tenant user its own tenant and the tenants below it. Else the error
        /// says why.
        /// </summary>
        bool UserCanAssignTenant(string userName, int? userTenantId, Tenants tenant, ref string error);

        /// <summary>
        /// Moves the tenant's user with the e-mail address into the tenant: its login name becomes the tenant form
        /// (<see cref="TenantUserHelper.FormatTenantAccessUserName"/>) and a given provider id is taken over; each
        /// change is audited from the remote address, and saved. The change of tenant itself
        /// (<paramref name="oldTenantId"/> to <paramref name="tenantId"/>) is the caller's to audit.
        /// </summary>
        Task<AccessUsers> MigrateUser(int tenantId, string emailAddress, string providerId, string remoteAddress, int? oldTenantId);
    }
}
