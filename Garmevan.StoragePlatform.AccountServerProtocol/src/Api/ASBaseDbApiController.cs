/*
 * Gives API controllers database queries and helpers that are scoped to the current caller, built
 * on the injected IDbAccess. Most properties and helpers call GetCallContext() again on each use
 * and pass the result to the matching DbAccess repository, so nothing is cached between reads.
 * Servers and storage pools are picked from the caller's Admin, GroupAdmin and StorageAdmin flags,
 * or an exception is thrown. The group helpers return null, or throw, when there is no call
 * context. AuditBackupGroup builds an audit row from the request and the thread principal and
 * hands it to the audit repository.
 */
using System;
using System.Linq;
using System.Security.Authentication;
using System.Threading.Tasks;
using Garmevan.StoragePlatform.AccountServer.DataTransferObjects;
using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.AccountServer.Models.DbAccess;
using Garmevan.StoragePlatform.Common;
using Renvinex.Utilities.Strings;
using BackupGroups = Garmevan.StoragePlatform.AccountServer.Models.BackupGroups;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Api
{
    public abstract class ASBaseDbApiController : ASBaseApiController
    {
        /// <summary>
        /// Data layer injected through the constructor and shared by every property and helper
        /// below; it is set once and never reassigned.
        /// </summary>
        protected readonly IDbAccess DbAccess;

        public ASBaseDbApiController(IDbAccess dbAccess)
        {
            DbAccess = dbAccess;
        }

        /// <summary>
        /// Each read builds a fresh query from a fresh call context, so reading the property twice
        /// gives two independent queries.
        /// </summary>
        protected IQueryable<BackupAccounts> BackupAccounts => DbAccess.BackupAccount.GetAccountsForUser(GetCallContext());

        protected IQueryable<BackupAccountView> BackupAccountView => DbAccess.BackupAccount.GetAccountInfoForUser(GetCallContext());

        protected IQueryable<BackupAccountViewM> BackupAccountViewM => DbAccess.BackupAccount.GetAccountInfoMForUser(GetCallContext());

        protected IQueryable<BackupGroups> BackupGroups => DbAccess.BackupGroup.GetGroupsForUser(GetCallContext());

        protected IQueryable<BackupGroupView> BackupGroupsInfo => DbAccess.BackupGroup.GetGroupsInfoForUser(GetCallContext());

        protected IQueryable<BackupServers> BackupServers
        {
            get
            {
                // The checks run in order: Admin without GroupAdmin gets every server; otherwise
                // StorageAdmin with an admin group gets that collection's servers; anyone else
                // gets an exception. For example, Admin=true, GroupAdmin=true, StorageAdmin=true
                // and AdminBackupGroup=7 fails the first test and returns the servers for
                // collection 7.
                var callContext = GetCallContext();
                // (All|Super)Admin or GroupAdmin with all subgroups ==> all servers
                if (callContext == null || (callContext.Admin && !callContext.GroupAdmin))
                {
                    return DbAccess.BackupServer.GetServers();
                }
                // GroupAdmin ==> servers within and below the admin collection
                if (callContext.StorageAdmin && callContext.AdminBackupGroup.HasValue)
                {
                    return DbAccess.BackupServer.GetServersForCollection(callContext.AdminBackupGroup.Value);
                }
                // Neither AllAdmin, SuperAdmin or GroupAdmin ==> throw 403
                throw new UnauthorizedAccessException("User does not have permission to view servers");
            }
        }

        protected IQueryable<StoragePools> StoragePools
        {
            get
            {
                // Applies the same three-way choice as BackupServers, so a change to one rule
                // should normally be matched in the other.
                var callContext = GetCallContext();
                // (All|Super)Admin or GroupAdmin with all subgroups ==> all storage pools
                if (callContext == null || (callContext.Admin && !callContext.GroupAdmin))
                {
                    return DbAccess.StoragePool.GetStoragePools();
                }
                // GroupAdmin ==> storage pools within and below the admin collection
                if (callContext.StorageAdmin && callContext.AdminBackupGroup.HasValue)
                {
                    return DbAccess.StoragePool.GetStoragePoolsForCollection(callContext.AdminBackupGroup.Value);
                }
                // Neither AllAdmin, SuperAdmin or GroupAdmin ==> throw 403
                throw new UnauthorizedAccessException("User does not have permission to view storage pools");
            }
        }

        /// <summary>
        /// Unlike the other properties, regions are not filtered by the call context.
        /// </summary>
        protected IQueryable<Regions> Regions => DbAccess.Region.GetRegions();

        protected IQueryable<AccessUserRoles> UserRoles => DbAccess.AccessUserRole.GetAccessUserRolesForUser(GetCallContext());
        protected IQueryable<AccessUserStore> UserStores => DbAccess.AccessUserStore.GetAccessUserStoresForUser(GetCallContext());

        protected void AuditBackupGroup(
            int id, 
            string action, 
            string oldVal = null, 
            string newVal = null,
            DateTime? modifiedOn = null)
        {
            // The remote IP is read only when the request properties carry "MS_HttpContext";
            // otherwise the audit row stores a null IP.
            string rpcIp = null;
            if (Request != null && Request.Properties.ContainsKey("MS_HttpContext"))
            {
                rpcIp = ((Microsoft.AspNetCore.Http.HttpContext)Request.Properties["MS_HttpContext"]).Connection.RemoteIpAddress?.ToString();
            }

            // Both values are cut to their first 2000 characters, so a 2500-character string keeps
            // only characters 0 to 1999. For null, ?.Length gives null and null > 2000 is false,
            // so null passes through unchanged.
            if (oldVal?.Length > 2000)
            {
                oldVal = oldVal.Substring(0, 2000);
            }
            if (newVal?.Length > 2000)
            {
                newVal = newVal.Substring(0, 2000);
            }

            // LogDateTime falls back to the current UTC time when the caller passes no modifiedOn.
            // RPCUser comes from the thread's current principal, not from the call context.
            DbAccess.AuditBackupGroup.Add(
                new AuditBackupGroups
                {
                    BackupGroupId = id,
                    LogDateTime = modifiedOn ?? DateTime.UtcNow,
                    Action = action,
                    OldValue = oldVal,
                    NewValue = newVal,
                    RPCUser = System.Threading.Thread.CurrentPrincipal.Identity.Name,
                    RPCIP = rpcIp
                }
            );
        }

        protected async Task<BackupGroups> GetAdminBackupGroupAsync(int id)
        {
            var callContext = GetCallContext();
            // Returns the group only when the caller is a group admin and id is exactly their own
            // admin group. For example, AdminBackupGroup=5 with id=6 gives null, and so does an
            // Admin who is not a GroupAdmin.
            if (callContext != null && callContext.GroupAdmin && callContext.AdminBackupGroup.HasValue && callContext.AdminBackupGroup.Value == id) // ensure this is the users admin collection
            {
                return await DbAccess.BackupGroup.GetGroupAsync(id);
            }
            return null;
        }
        protected IQueryable<BackupGroupFields> GetBackupGroupFieldsAsync(int id)
        {
            var callContext = GetCallContext();
            // Throws when there is no call context, where the company helpers below return null
            // instead.
            if (callContext == null)
            {
                throw new UnauthorizedAccessException("No call context supplied");
            }
            return DbAccess.BackupGroup.GetGroupFields(callContext, id);
        }

        protected IQueryable<BackupGroupCompanies> GetBackupGroupCompanies()
        {
            var callContext = GetCallContext();
            // Returns null rather than an empty query when there is no call context, so callers
            // must check for null before composing further LINQ.
            if (callContext == null)
            {
                return null;
            }
            return DbAccess.BackupGroup.GetGroupCompaniesForUser(callContext);
        }

        protected IQueryable<dtoBackupGroupCompany> GetBackupGroupCompaniesWithGuids()
        {
            var callContext = GetCallContext();
            if (callContext == null)
            {
                return null;
            }
            return DbAccess.BackupGroup.GetGroupCompaniesWithGuidsForUser(callContext);
        }

        protected IQueryable<BackupGroupCompanies> GetBackupGroupCompany(int companyId, int? companyParentId)
        {
            var callContext = GetCallContext();
            if (callContext == null)
            {
                return null;
            }
            // The filter is added to the caller's own companies, so a company outside the caller's
            // scope gives an empty query rather than an error.
            return DbAccess.BackupGroup.GetGroupCompaniesForUser(callContext).Where(x => x.CompanyGroupId == companyId && x.CompanyParentGroupId == companyParentId);
        }

        protected IQueryable<BackupGroupCompanies> GetBackupGroupCompanyForId(int recordId)
        {
            var callContext = GetCallContext();
            if (callContext == null)
            {
                return null;
            }
            return DbAccess.BackupGroup.GetGroupCompaniesForUser(callContext).Where(x => x.Id == recordId);
        }

        protected IQueryable<BackupGroupFields> GetBackupGroupField(int id, string filedName)
        {
            var callContext = GetCallContext();
            // Only group admins that have an admin group get a query. An Admin without GroupAdmin
            // gets null. The id itself is passed to the data layer together with the call context.
            if (callContext != null && callContext.GroupAdmin && callContext.AdminBackupGroup.HasValue) // ensure this is the users admin collection
            {
                return DbAccess.BackupGroup.GetGroupField(callContext, id, filedName);
            }
            return null;
        }

        /// <summary>
        /// Check if the user using this API can access a given backup group
        /// </summary>
        protected bool CanUserAccessGroup(int id)
        {
            var callContext = GetCallContext();
            if (callContext == null)
            {
                return false;
            }
            // Admin returns true at once, without a database lookup.
            if (callContext.Admin)
            {
                return true;
            }
            // The own-group comparison is checked first, which skips the database call. For
            // example, AdminBackupGroup=5 and id=5 is true with no query, while id=9 depends on
            // DoesUserHaveAccess.
            if (callContext.GroupAdmin && callContext.AdminBackupGroup.HasValue &&
                (callContext.AdminBackupGroup.Value == id || DbAccess.BackupGroup.DoesUserHaveAccess(callContext, id)))
            {
                return true;
            }
            return false;
        }

        protected async Task<BackupGroups> GetAdminBackupGroupAsync()
        {
            var callContext = GetCallContext();
            // The group-admin test comes first, so a caller flagged both GroupAdmin and Admin gets
            // their own admin group, not the root. A plain Admin gets the root collection, and
            // everyone else gets null.
            if (callContext != null && callContext.GroupAdmin && callContext.AdminBackupGroup.HasValue)
            {
                return await DbAccess.BackupGroup.GetGroupAsync(callContext.AdminBackupGroup.Value);
            }
            if (callContext != null && callContext.Admin)
            {
                return await DbAccess.BackupGroup.GetRootCollectionAsync();
            }
            return null;
        }
    }
}
