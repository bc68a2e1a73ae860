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
            /// <summary>The console's login rights of the caller (service.SPLogin); the caller fills rights and views.</summary>
        Garmevan.StoragePlatform.Common.Structs.AccessRights GetAccessRights(CallContext callContext);

        /// <summary>The views (areas of the console) of the role: the areas of its rights.</summary>
        string[] GetAccessRoleViews(int roleId);

        /// <summary>The rights of the console user on the group.</summary>
        DataContract.AccessUserBackupGroupRights GetAccessUserBackupGroupRights(int groupId, string userName);

        /// <summary>The console users the caller may see.</summary>
        DataContract.UserAccessInfo[] GetUserAccess(CallContext callContext);

        /// <summary>The console users of the kind (classic: no tenant; tenant users) the caller may see.</summary>
        DataContract.UserAccessInfo[] GetUserAccess(CallContext callContext, Garmevan.StoragePlatform.Common.Enums.UserTypes userTypes);

        /// <summary>Adds a console user; throws when the name is taken or the password is not complex enough.</summary>
        void AddUserAccess(CallContext callContext, string userName, string fullName, string description, string password, bool admin, bool tenantOwner,
            string adminGroup, bool readOnly = false, string role = null, bool storageAdmin = false, string emailAddress = null, string phoneNumber = null);

        /// <summary>Adds a console user with the settings of the info.</summary>
        void AddUserAccess(CallContext callContext, string userName, DataContract.CreateUserAccessInfo info);

        /// <summary>Changes the console user to the info (the password only when one is given).</summary>
        System.Threading.Tasks.Task EditUserAccess(CallContext callContext, string userName, DataContract.UserAccessInfo info);

        /// <summary>Renames the role or changes its description.</summary>
        void EditRoleAccess(CallContext callContext, string roleName, DataContract.RoleAccessInfo roleInfo);

        /// <summary>The roles with their rights (those the user holds; all when the name is empty).</summary>
        DataContract.RoleAccessInfo2[] GetRoleAccess(string userName);

        /// <summary>Adds an access group.</summary>
        void AddGroupAccess(CallContext callContext, string groupName, string description);

        /// <summary>Renames the access group, changes its description and (when given) its users.</summary>
        void EditGroupAccess(CallContext callContext, string groupName, DataContract.GroupAccessInfo info);

        /// <summary>Removes the access group.</summary>
        void RemoveGroupAccess(CallContext callContext, string groupName);

        /// <summary>The access groups with their users (those the user is in; all when the name is empty).</summary>
        DataContract.GroupAccessInfo[] GetGroupAccess(string userName);

        /// <summary>Puts the console user in the access groups.</summary>
        void AddGroupsToUserAccess(CallContext callContext, string userName, string[] groups);

        /// <summary>Puts the console users in the access group.</summary>
        void AddUsersToGroupAccess(CallContext callContext, string groupName, string[] users);

        /// <summary>Takes the console users out of the access groups.</summary>
        void RemoveUsersFromGroupsAccess(string[] users, string[] groups);
    }
}
