using System.Collections.Generic;

using Garmevan.StoragePlatform.Common;

namespace Garmevan.StoragePlatform.AccountServer.Interfaces
{
    /// <summary>Console users, the roles they hold on groups and the rights those roles give.</summary>
    public interface IAccessManager
    {
        /// <summary>The id of the console user; throws when there is none.</summary>
        int GetUserId(string userName);

        /// <summary>The rights (lower-case method names) of the role.</summary>
        List<string> GetAccessRoleRights(int roleId);

        /// <summary>The rights of the user by group: those of the roles the user holds on a group, on it and every group below it.</summary>
        Dictionary<int, List<string>> GetAccessUserRights(int userId);

        /// <summary>The rights of the user by group (see <see cref="GetAccessUserRights(int)"/>).</summary>
        Dictionary<int, List<string>> GetAccessUserRights(string userName);

        /// <summary>Whether the user may work on the group: an administrator of all groups, the administrator of a collection above it, or one who holds a role on it.</summary>
        bool HasAccessUserRightsInBackupGroup(int groupId, string userName);

        /// <summary>The names of the groups on which the caller holds roles.</summary>
        string[] GetAccessUserBackupGroupNames(CallContext callContext);

        /// <summary>Removes the console user (marked deleted) with its roles and groups.</summary>
        void RemoveUserAccess(CallContext callContext, string userName);

        /// <summary>Whether a new console password meets the complexity rules (its length is checked by the caller).</summary>
        bool CheckPasswordComplexity(string password);

        /// <summary>Adds an access role with no rights (service.AddRoleAccess).</summary>
        void AddRoleAccess(CallContext callContext, string roleName, string description);

        /// <summary>Removes an access role with its rights and the users' holdings of it (service.RemoveRoleAccess).</summary>
        void RemoveRoleAccess(CallContext callContext, string roleName);

        /// <summary>Gives rights (method names) to an access role (service.AddRightsToRoleAccess).</summary>
        void AddRightsToRoleAccess(CallContext callContext, string roleName, string[] rights);

        /// <summary>Takes rights (method names) from an access role (service.RemoveRightsFromRoleAccess).</summary>
        void RemoveRightsFromRoleAccess(CallContext callContext, string roleName, string[] rights);

        /// <summary>The names of the backup groups the calling user administers: its collection and the groups below it.</summary>
        string[] GetAdminBackupGroups(CallContext callContext);

        /// <summary>Sets a new password of the calling console user (service.ChangePassword).</summary>
        void ChangePassword(CallContext callContext, string newPassword);

        /// <summary>Sets the brands a console user may see to the given ones (service.UpdateUserAccessBrands).</summary>
        void UpdateAccessUserBrands(string userName, string[] brandIds);
    }
}
