/*
 * Limits what each caller may see by composing filters into the repositories' queries, so the
 * database does the filtering when the result is enumerated. UserFilter decides the case. A plain
 * administrator sees every row. A group administrator sees the rows of the groups listed for its
 * user name in BackupGroupByAdminUser. An agent sees the account whose Guid is its user name. A
 * null or unprivileged caller gets empty results except where its own user key matches. The file
 * also saves and disables retention policies and audits changes to the RetentionEnabled flag of a
 * group.
 */
using System;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

using Garmevan.StoragePlatform.AccountServer.DataAccess.Enums;
using Garmevan.StoragePlatform.AccountServer.DataTransferObjects;
using Garmevan.StoragePlatform.Common;

namespace Garmevan.StoragePlatform.AccountServer.Models.DbAccess
{
    /// <summary>Which rows a caller may see (IDbAccess.ForUser.cs).</summary>
    internal static class UserFilter
    {
        /// <summary>True for an administrator that is not a group administrator: it sees every row.</summary>
        public static bool SeesAll(CallContext callContext)
        {
            // A caller that is both Admin and GroupAdmin does not see all rows; it is filtered by
            // group.
            return callContext != null && callContext.Admin && !callContext.GroupAdmin;
        }

        /// <summary>The keys of the groups a group administrator administers; none for other callers.</summary>
        public static IQueryable<int> GroupIds(StoragePlatformEntities context, CallContext callContext)
        {
            // Only a group administrator gets a name; for any other caller the null makes the
            // filter below match no row.
            var userName = callContext != null && callContext.GroupAdmin ? callContext.UserName : null;
            return context.BackupGroupByAdminUser.Where(g => userName != null && g.AccessUser == userName).Select(g => g.Id);
        }
    }

    public partial class BackupAccountRepository
    {
        /// <inheritdoc />
        public IQueryable<BackupAccounts> GetAccountsForUser(CallContext callContext)
        {
            if (UserFilter.SeesAll(callContext)) return Set;
            var groupIds = UserFilter.GroupIds(Context, callContext);
            // The user name of an agent caller is matched against the account Guid; for example,
            // an agent whose UserName equals the Guid of an account sees that account, plus any
            // accounts in groups it administers.
            var agent = callContext != null && callContext.Agent ? callContext.UserName : null;
            return Set.Where(a => groupIds.Contains(a.BackupGroupId) || (agent != null && a.Guid == agent));
        }

        /// <inheritdoc />
        public IQueryable<BackupAccountView> GetAccountInfoForUser(CallContext callContext)
        {
            // Same rule as GetAccountsForUser, applied to the BackupAccountInfo view.
            if (UserFilter.SeesAll(callContext)) return Context.BackupAccountInfo;
            var groupIds = UserFilter.GroupIds(Context, callContext);
            var agent = callContext != null && callContext.Agent ? callContext.UserName : null;
            return Context.BackupAccountInfo.Where(a => groupIds.Contains(a.BackupGroupId) || (agent != null && a.Guid == agent));
        }

        /// <inheritdoc />
        public IQueryable<BackupAccountViewM> GetAccountInfoMForUser(CallContext callContext)
        {
            // Same rule again, on the BackupAccountInfoM view.
            if (UserFilter.SeesAll(callContext)) return Context.BackupAccountInfoM;
            var groupIds = UserFilter.GroupIds(Context, callContext);
            var agent = callContext != null && callContext.Agent ? callContext.UserName : null;
            return Context.BackupAccountInfoM.Where(a => groupIds.Contains(a.BackupGroupId) || (agent != null && a.Guid == agent));
        }
    }

    public partial class BackupGroupRepository
    {
        /// <inheritdoc />
        public IQueryable<BackupGroups> GetGroupsForUser(CallContext callContext)
        {
            if (UserFilter.SeesAll(callContext)) return Set;
            var groupIds = UserFilter.GroupIds(Context, callContext);
            // Deleted groups are not excluded here; callers that need this filter on Deleted
            // themselves.
            return Set.Where(g => groupIds.Contains(g.Id));
        }

        /// <inheritdoc />
        public IQueryable<BackupGroupView> GetGroupsInfoForUser(CallContext callContext)
        {
            if (UserFilter.SeesAll(callContext)) return Context.BackupGroupInfo;
            var groupIds = UserFilter.GroupIds(Context, callContext);
            return Context.BackupGroupInfo.Where(g => groupIds.Contains(g.Id));
        }

        /// <inheritdoc />
        public IQueryable<BackupGroupFields> GetGroupFields(CallContext callContext, int groupId)
        {
            // Going through GetGroupsForUser keeps the access check, so a group the caller cannot
            // see yields no fields.
            var groups = GetGroupsForUser(callContext).Where(g => g.Id == groupId).Select(g => g.Id);
            return Context.BackupGroupField.Where(f => groups.Contains(f.BackupGroupId));
        }

        /// <inheritdoc />
        public IQueryable<BackupGroupFields> GetGroupField(CallContext callContext, int groupId, string fieldName)
        {
            // An empty result means either that no such field exists or that the caller has no
            // access to the group.
            return GetGroupFields(callContext, groupId).Where(f => f.FieldName == fieldName);
        }

        /// <inheritdoc />
        public IQueryable<BackupGroupCompanies> GetGroupCompaniesForUser(CallContext callContext)
        {
            if (UserFilter.SeesAll(callContext)) return Context.BackupGroupCompany;
            var groupIds = UserFilter.GroupIds(Context, callContext);
            // Filtered on the company group, not on its parent group.
            return Context.BackupGroupCompany.Where(c => groupIds.Contains(c.CompanyGroupId));
        }

        /// <inheritdoc />
        public IQueryable<dtoBackupGroupCompany> GetGroupCompaniesWithGuidsForUser(CallContext callContext)
        {
            // The inner join drops company rows whose company group has no row; the left join
            // keeps rows without a parent, whose parent GUID is then null.
            return from c in GetGroupCompaniesForUser(callContext)
                   join g in Set on c.CompanyGroupId equals g.Id
                   join p in Set on c.CompanyParentGroupId equals p.Id into parents
                   from p in parents.DefaultIfEmpty()
                   select new dtoBackupGroupCompany
                   {
                       // Id is the key of the company row, not of a group.
                       Id = c.Id,
                       CompanyGroupId = c.CompanyGroupId,
                       CompanyGroupGuid = g.GroupGuid,
                       CompanyParentGroupId = c.CompanyParentGroupId,
                       CompanyParentGroupGuid = p == null ? null : p.GroupGuid,
                       Hierarchical = c.Hierarchical,
                       Reseller = c.Reseller
                   };
        }

        /// <inheritdoc />
        public bool DoesUserHaveAccess(CallContext callContext, int groupId)
        {
            // Runs synchronously and counts deleted groups as accessible.
            return GetGroupsForUser(callContext).Any(g => g.Id == groupId);
        }

        /// <inheritdoc />
        public async Task<(bool groupExists, GroupType groupType, int maxSize)> GetGroupTypeAndSizeAsync(CallContext callContext, int groupId)
        {
            // Deleted groups and groups outside the caller's view look the same: both give no row.
            var group = await GetGroupsForUser(callContext).Where(g => g.Id == groupId && !g.Deleted)
                .Select(g => new { g.GroupType, g.MaxSize }).SingleOrDefaultAsync();
            // No row gives (false, Invalid, 0); otherwise the stored type number is cast to
            // GroupType.
            return group == null ? (false, GroupType.Invalid, 0) : (true, (GroupType)group.GroupType, group.MaxSize);
        }
    }

    public partial class RetentionPolicyRepository
    {
        /// <inheritdoc />
        public async Task SaveAsync(BackupGroups backupGroup, dtoRetentionSettings settings, CallContext callContext)
        {
            // A null RetentionPolicyId gives null without a query, so a new policy row is added.
            var policy = await SingleOrDefaultAsync(backupGroup.RetentionPolicyId);
            if (policy == null)
            {
                policy = Add(new RetentionPolicies());
            }

            // A period that is not enabled is stored without a count.
            policy.AllBackupsDayEnabled = settings.AllBackupsDayEnabled;
            // For example, AllBackupsDayEnabled false with a count of 7 stores a null count.
            policy.AllBackupsDayCount = settings.AllBackupsDayEnabled ? settings.AllBackupsDayCount : null;
            policy.DailyBackupEnabled = settings.DailyBackupEnabled;
            policy.DailyBackupCount = settings.DailyBackupEnabled ? settings.DailyBackupCount : null;
            policy.MonthlyBackupEnabled = settings.MonthlyBackupEnabled;
            policy.MonthlyBackupCount = settings.MonthlyBackupEnabled ? settings.MonthlyBackupCount : null;
            // Mode, rank, day and month fields are stored whatever the Enabled flags say, with
            // enum values cast to nullable ints.
            policy.MonthlyBackupMode = (int?)settings.MonthlyBackupMode;
            policy.MonthlyBackupRank = (int?)settings.MonthlyBackupRank;
            policy.MonthlyBackupDayOfMonth = settings.MonthlyBackupDayOfMonth;
            policy.MonthlyBackupRankDayOfWeek = (int?)settings.MonthlyBackupRankDayOfWeek;
            policy.YearlyBackupEnabled = settings.YearlyBackupEnabled;
            policy.YearlyBackupCount = settings.YearlyBackupEnabled ? settings.YearlyBackupCount : null;
            policy.YearlyBackupMonth = (int?)settings.YearlyBackupMonth;
            policy.TimeZone = settings.TimeZone;

            if (backupGroup.RetentionPolicyId == null)
            {
                // The policy gets its key when it is written; the group then points at it.
                await Context.SaveChangesAsync();
                // This must happen before the second save so that the row of the group references
                // the new policy.
                backupGroup.RetentionPolicyId = policy.Id;
            }

            // The flag change is audited only when it actually turns on, with old value false and
            // new value true.
            if (!backupGroup.RetentionEnabled)
            {
                backupGroup.RetentionEnabled = true;
                // The audit records the user name and remote address of the caller; both are null
                // without a call context.
                Context.AuditBackupGroup.Add(new AuditBackupGroups(backupGroup.Id, nameof(backupGroup.RetentionEnabled), callContext?.UserName, callContext?.RemoteAddress, false, true, System.DateTime.UtcNow));
            }
            // Writes the policy values, the changes to the group and the audit row together.
            await Context.SaveChangesAsync();
        }

        /// <inheritdoc />
        public async Task DisableAsync(BackupGroups backupGroup, CallContext callContext)
        {
            backupGroup.RetentionEnabled = false;
            // Audited as true to false on every call, whatever the flag held before.
            Context.AuditBackupGroup.Add(new AuditBackupGroups(backupGroup.Id, nameof(backupGroup.RetentionEnabled), callContext?.UserName, callContext?.RemoteAddress, true, false, System.DateTime.UtcNow));
            await Context.SaveChangesAsync();
        }
    }

    public partial class AccessUserRoleRepository
    {
        /// <inheritdoc />
        public IQueryable<AccessUserRoles> GetAccessUserRolesForUser(CallContext callContext)
        {
            if (UserFilter.SeesAll(callContext)) return Set;
            var groupIds = UserFilter.GroupIds(Context, callContext);
            var userId = callContext?.UserId;
            // Non-administrators also see their own roles in any group, matched by UserId.
            return Set.Where(r => groupIds.Contains(r.BackupGroupId) || (userId != null && r.AccessUserId == userId));
        }
    }

    public partial class AccessUserStoreRepository
    {
        /// <inheritdoc />
        public IQueryable<AccessUserStore> GetAccessUserStoresForUser(CallContext callContext)
        {
            var userId = callContext?.UserId;
            // There is no administrator shortcut: every caller, administrators included, sees only
            // its own stores, and a caller without a UserId sees none.
            return Set.Where(s => userId != null && s.AccessUserId == userId);
        }
    }
}
