/*
 * Answers tenant questions for console users over IDbAccess: UserCanAssignTenant walks a tenant's
 * parent chain looking for the user's own tenant, and MigrateUser renames a user already in a
 * tenant to the tenant login form, audits each changed field and saves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.AccountServer.Models.DbAccess
{
    /// <summary>The console users of tenants, over the database.</summary>
    public class TenantUserHelper : ITenantUserHelper
    {
        private readonly IDbAccess dbAccess;

        /// <summary>Creates the helper over the database.</summary>
        public TenantUserHelper(IDbAccess dbAccess)
        {
            this.dbAccess = dbAccess;
        }

        /// <summary>
        /// The login name of a tenant user: the e-mail address with the tenant's name as suffix, as the tenant's name
        /// is unique.
        /// </summary>
        public static string FormatTenantAccessUserName(string emailAddress, string tenantName)
        {
            // Example: address "a@b" and tenant "T" give "a@b@T"; the address keeps its own at
            // sign before the added one.
            return emailAddress + "@" + tenantName;
        }

        /// <inheritdoc />
        public bool UserCanAssignTenant(string userName, int? userTenantId, Tenants tenant, ref string error)
        {
            // A user of no tenant may assign any tenant, with no lookup at all.
            if (!userTenantId.HasValue)
            {
                return true;
            }

            // Up the tenant's parents to the user's own tenant; a loop in the parents ends the search.
            var seen = new HashSet<int>();
            // Each step loads the parent with its own query. Example: user tenant 5 and tenant 9,
            // whose parent is 7, whose parent is 5, visits 9, 7, then 5 and returns true; a tenant
            // met twice makes seen.Add false and ends the walk.
            for (var current = tenant; current != null && seen.Add(current.Id); current = current.ParentId.HasValue ? dbAccess.Tenants.FirstOrDefault(t => t.Id == current.ParentId.Value) : null)
            {
                if (current.Id == userTenantId.Value)
                {
                    return true;
                }
            }

            // The error is written only on this refusing path; on success it keeps what the caller
            // passed in.
            error = "User {0} of tenant {1} cannot assign tenant {2}".FormatWith(userName, userTenantId.Value, tenant.Id);
            return false;
        }

        /// <inheritdoc />
        public async Task<AccessUsers> MigrateUser(int tenantId, string emailAddress, string providerId, string remoteAddress, int? oldTenantId)
        {
            var tenant = await dbAccess.Tenants.SingleOrDefaultAsync(tenantId)
                         ?? throw new KeyNotFoundException("Tenant {0} not found".FormatWith(tenantId));
            // The user must already belong to the target tenant and not be deleted; either missing
            // row throws KeyNotFoundException before anything changes.
            var user = await dbAccess.AccessUser.SingleOrDefaultAsync(u => !u.Deleted && u.TenantId == tenantId && u.EmailAddress == emailAddress)
                       ?? throw new KeyNotFoundException("No user with e-mail address {0} in tenant {1}".FormatWith(emailAddress, tenantId));

            var now = DateTime.UtcNow;
            // Null when no principal or identity is set; the audit rows then carry null as their
            // user, and ModifiedBy keeps its previous value.
            var auditUser = Thread.CurrentPrincipal?.Identity?.Name;

            var name = FormatTenantAccessUserName(emailAddress, tenant.Name);
            if (user.Name != name)
            {
                dbAccess.AuditAccessUser.Add(new AuditAccessUsers(user.Id, "Name", auditUser, remoteAddress, user.Name, name, now));
                user.Name = name;
            }

            if (!providerId.IsNullOrWhiteSpace() && user.ProviderId != providerId)
            {
                dbAccess.AuditAccessUser.Add(new AuditAccessUsers(user.Id, "ProviderId", auditUser, remoteAddress, user.ProviderId, providerId, now));
                user.ProviderId = providerId;
            }

            user.ModifiedOn = now;
            user.ModifiedBy = auditUser ?? user.ModifiedBy;
            await dbAccess.SaveChangesAsync();
            return user;
        }
    }
}
