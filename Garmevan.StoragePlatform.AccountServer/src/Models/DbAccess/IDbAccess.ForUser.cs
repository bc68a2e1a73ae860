using System.Linq;
using System.Threading.Tasks;

using Garmevan.StoragePlatform.AccountServer.DataAccess.Enums;
using Garmevan.StoragePlatform.AccountServer.DataTransferObjects;
using Garmevan.StoragePlatform.Common;

namespace Garmevan.StoragePlatform.AccountServer.Models.DbAccess
{
    // The rows a caller may see: an administrator (not a group administrator) sees every row, a group administrator
    // the rows of the groups below the collection it administers (the BackupGroupByAdminUser view), an agent its own
    // account; anyone else sees none.

    public partial interface IBackupAccountRepository
    {
        /// <summary>The backup accounts the caller may see.</summary>
        IQueryable<BackupAccounts> GetAccountsForUser(CallContext callContext);

        /// <summary>The backup account view rows the caller may see.</summary>
        IQueryable<BackupAccountView> GetAccountInfoForUser(CallContext callContext);

        /// <summary>The backup account view rows, with mirror counts, the caller may see.</summary>
        IQueryable<BackupAccountViewM> GetAccountInfoMForUser(CallContext callContext);
    }

    public partial interface IBackupGroupRepository
    {
        /// <summary>The backup groups the caller may see.</summary>
        IQueryable<BackupGroups> GetGroupsForUser(CallContext callContext);

        /// <summary>The backup group view rows the caller may see.</summary>
        IQueryable<BackupGroupView> GetGroupsInfoForUser(CallContext callContext);

        /// <summary>The extra fields of the group, when the caller may see it.</summary>
        IQueryable<BackupGroupFields> GetGroupFields(CallContext callContext, int groupId);

        /// <summary>The extra field of that name of the group, when the caller may see it.</summary>
        IQueryable<BackupGroupFields> GetGroupField(CallContext callContext, int groupId, string fieldName);

        /// <summary>The company rows of the groups the caller may see.</summary>
        IQueryable<BackupGroupCompanies> GetGroupCompaniesForUser(CallContext callContext);

        /// <summary>The company rows of the groups the caller may see, with the GUIDs of both groups.</summary>
        IQueryable<dtoBackupGroupCompany> GetGroupCompaniesWithGuidsForUser(CallContext callContext);

        /// <summary>True when the caller may see the group.</summary>
        bool DoesUserHaveAccess(CallContext callContext, int groupId);

        /// <summary>Whether the caller may see the group, its type and its maximum size.</summary>
        Task<(bool groupExists, GroupType groupType, int maxSize)> GetGroupTypeAndSizeAsync(CallContext callContext, int groupId);
    }

    public partial interface IRetentionPolicyRepository
    {
        /// <summary>Stores the retention settings as the group's policy, enables retention on the group, audits the
        /// change under the caller and saves.</summary>
        Task SaveAsync(BackupGroups backupGroup, dtoRetentionSettings settings, CallContext callContext);

        /// <summary>Disables retention on the group, audits the change under the caller and saves.</summary>
        Task DisableAsync(BackupGroups backupGroup, CallContext callContext);
    }

    public partial interface IAccessUserRoleRepository
    {
        /// <summary>The user roles the caller may see: all for an administrator, those of its groups for a group
        /// administrator, else its own.</summary>
        IQueryable<AccessUserRoles> GetAccessUserRolesForUser(CallContext callContext);
    }

    public partial interface IAccessUserStoreRepository
    {
        /// <summary>The key/value rows of the caller.</summary>
        IQueryable<AccessUserStore> GetAccessUserStoresForUser(CallContext callContext);
    }
}
