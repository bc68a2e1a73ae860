/*
 * Serves the console's XML-RPC calls for access control from the database. This covers the
 * caller's rights, the console users, the roles, and the access groups with their members. Users,
 * roles and brands are read and written through Entity Framework sets. The AccessGroup and
 * AccessGroupUser tables are reached only with parameterized SQL on db.Database, so those
 * statements take effect at once, without SaveChanges. Private helpers turn access group and
 * backup group names into ids and throw ArgumentException for unknown names. Membership inserts go
 * through AddMember, so a pair is never added twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Garmevan.StoragePlatform.AccountServer.DataContract;
using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Structs;

using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.AccountServer
{
    /// <summary>
    /// The members of the access manager that the XML-RPC service of the console calls: the console's login rights, the
    /// console users (UserAccessInfo), the roles, and the access groups (named sets of console users, tables AccessGroup
    /// and AccessGroupUser).
    /// </summary>
    public partial class AccessManager
    {
        /// <inheritdoc />
        public AccessRights GetAccessRights(CallContext callContext)
        {
            var settings = ASGlobals.Settings;
            // The root group name is looked up only when the caller has an admin group; otherwise
            // it stays null.
            var rootGroupId = callContext.AdminBackupGroup;
            var userId = callContext.UserId;
            // readonlyGroupAdmin is true only for a group admin who is also read-only. The report
            // server counts as licensed while its expiry is later than the current UTC time. A
            // caller without a user id gets an empty brand list. IMS is enabled only for a caller
            // with a tenant whose row has ImsEnabled set.
            return new AccessRights
            {
                userName = callContext.UserName,
                admin = callContext.Admin,
                groupAdmin = callContext.GroupAdmin,
                readonlyGroupAdmin = callContext.GroupAdmin && callContext.ReadOnly,
                storageAdmin = callContext.StorageAdmin,
                rootGroupId = rootGroupId,
                rootGroup = rootGroupId.HasValue ? db.BackupGroup.Where(g => g.Id == rootGroupId.Value).Select(g => g.Name).FirstOrDefault() : null,
                rsexpiry = ASGlobals.RSExpiryDate,
                rsBaseUrl = settings.ReportServerUri?.ToString(),
                rsip = settings.ReportServerUri?.Host,
                rslicenced = ASGlobals.RSExpiryDate > DateTime.UtcNow,
                slave = settings.IsSlave,
                Version = Globals.Version.ToString(),
                brands = userId.HasValue ? db.AccessUserBrand.Where(b => b.AccessUserId == userId.Value).Select(b => b.BrandId).ToArray() : new string[0],
                asProtocolVersion = Globals.MaxProtocolVersion,
                gen3ProtocolVersion = Globals.MaxGen3ProtocolVersion,
                isImsEnabled = callContext.TenantId.HasValue && db.Tenants.Any(t => t.Id == callContext.TenantId.Value && t.ImsEnabled),
            };
        }

        /// <inheritdoc />
        /// <remarks>A role's views are the areas (the part before the dot) of its rights.</remarks>
        public string[] GetAccessRoleViews(int roleId)
        {
            // A view is the text before the first dot of a right, with duplicates removed and the
            // rest sorted. For example, "Accounts.View", "Accounts.Edit", "Reports.Run" and
            // "Login" give "Accounts" and "Reports". A right without a dot gives no view.
            return GetAccessRoleRights(roleId).Where(r => r.Contains('.')).Select(r => r.Substring(0, r.IndexOf('.'))).Distinct().OrderBy(v => v).ToArray();
        }

        /// <inheritdoc />
        public AccessUserBackupGroupRights GetAccessUserBackupGroupRights(int groupId, string userName)
        {
            var rights = GetAccessUserRights(userName);
            // allowedall is always false. The rights are those held for this group id, or an empty
            // array when the user holds none there.
            return new AccessUserBackupGroupRights { allowedall = false, rights = rights.TryGetValue(groupId, out var held) ? held.ToArray() : new string[0] };
        }

        /// <inheritdoc />
        public UserAccessInfo[] GetUserAccess(CallContext callContext) => GetUserAccess(callContext, UserTypes.AllUsers);

        /// <inheritdoc />
        public UserAccessInfo[] GetUserAccess(CallContext callContext, UserTypes userTypes)
        {
            // Deleted users are never listed.
            var users = db.AccessUser.Where(u => !u.Deleted);
            // Only a full admin without a tenant sees users of every tenant. Any other caller sees
            // only users whose TenantId equals its own, so a non-admin without a tenant sees only
            // users with no tenant.
            if (!callContext.Admin || callContext.TenantId.HasValue)
            {
                var tenantId = callContext.TenantId;
                users = users.Where(u => u.TenantId == tenantId);
            }

            // These filters add to the tenant filter above, and AllUsers adds none. For example, a
            // caller with tenant 5 asking for Classic gets TenantId == 5 and TenantId == null,
            // which is an empty list.
            if (userTypes == UserTypes.Classic || userTypes == UserTypes.ClassicUsers)
            {
                users = users.Where(u => u.TenantId == null);
            }
            else if (userTypes == UserTypes.Tenant || userTypes == UserTypes.TenantUsers)
            {
                users = users.Where(u => u.TenantId != null);
            }

            // Users are loaded before projection, so each user's admin group name, access groups
            // and brands are fetched with separate queries per user.
            return users.OrderBy(u => u.Name).ToList().Select(u => new UserAccessInfo
            {
                name = u.Name,
                fullName = u.FullName,
                description = u.Description,
                admin = u.Admin,
                readOnly = u.ReadOnly,
                storageAdmin = u.StorageAdmin,
                tenantOwner = u.TenantOwner,
                adminGroup = u.AdminBackupGroupId.HasValue ? db.BackupGroup.Where(g => g.Id == u.AdminBackupGroupId.Value).Select(g => g.Name).FirstOrDefault() : null,
                emailAddress = u.EmailAddress,
                disabled = u.Disabled,
                groups = AccessGroupsOf(u.Id),
                brands = db.AccessUserBrand.Where(b => b.AccessUserId == u.Id).Select(b => b.BrandId).ToArray(),
            }).ToArray();
        }

        /// <inheritdoc />
        public void AddUserAccess(CallContext callContext, string userName, string fullName, string description, string password, bool admin, bool tenantOwner,
            string adminGroup, bool readOnly = false, string role = null, bool storageAdmin = false, string emailAddress = null, string phoneNumber = null)
        {
            // The name "admin" is reserved, and an empty name is refused. A name is taken only by
            // a live user, so the name of a deleted user can be used again.
            if (string.IsNullOrEmpty(userName) || userName.SameText("admin") || db.AccessUser.Any(u => u.Name == userName && !u.Deleted))
            {
                throw new ArgumentException("The user " + userName + " already exists");
            }

            // The password is checked before anything is added.
            if (!CheckPasswordComplexity(password))
            {
                throw new ArgumentException(Properties.Resources.Password_complexity_rules_are_not_met);
            }

            // A named admin group must exist, since an unknown name throws. Without a name, the
            // new user gets the caller's own admin group. A null callContext leaves the tenant,
            // creator and audit caller empty.
            var user = db.AccessUser.Add(new AccessUsers
            {
                Name = userName,
                FullName = fullName,
                Description = description,
                PasswordHash = password.ToMD5Hash().ToBase64(),
                Admin = admin,
                ReadOnly = readOnly,
                StorageAdmin = storageAdmin,
                TenantOwner = tenantOwner,
                TenantId = callContext?.TenantId,
                AdminBackupGroupId = GroupIdOf(adminGroup) ?? callContext?.AdminBackupGroup,
                AccessRoleId = string.IsNullOrEmpty(role) ? null : FindRole(role).Id,
                EmailAddress = emailAddress,
                PhoneNumber = phoneNumber,
                UserGuid = Guid.NewGuid(),
                CreatedOn = DateTime.UtcNow,
                CreatedBy = callContext?.UserName,
            });
            // This first save gives the new user its Id, which the audit row needs; the audit row
            // is written by a second save.
            db.SaveChanges();
            db.AuditAccessUser.Add(new AuditAccessUsers(user.Id, "Created", callContext?.UserName, callContext?.RemoteAddress, null, userName, DateTime.UtcNow));
            db.SaveChanges();
            logger.Info("{0} added the console user {1}", callContext?.UserName, userName);
        }

        /// <inheritdoc />
        public void AddUserAccess(CallContext callContext, string userName, CreateUserAccessInfo info)
        {
            // Unpacks the create record into the positional overload, so the same checks apply.
            AddUserAccess(callContext, userName, info.fullName, info.description, info.password, info.admin, info.tenantOwner, info.adminGroup,
                info.readOnly, info.role, info.storageAdmin, info.emailAddress, info.phoneNumber);
        }

        /// <inheritdoc />
        public async Task EditUserAccess(CallContext callContext, string userName, UserAccessInfo info)
        {
            // Only a live user with exactly this name can be edited.
            var user = db.AccessUser.FirstOrDefault(u => u.Name == userName && !u.Deleted) ?? throw new ArgumentException("The user " + userName + " does not exist");
            // An empty password keeps the stored hash. A new one must pass the complexity check
            // before it is hashed.
            if (!string.IsNullOrEmpty(info.password))
            {
                if (!CheckPasswordComplexity(info.password))
                {
                    throw new ArgumentException(Properties.Resources.Password_complexity_rules_are_not_met);
                }

                user.PasswordHash = info.password.ToMD5Hash().ToBase64();
            }

            user.FullName = info.fullName;
            user.Description = info.description;
            user.Admin = info.admin;
            user.ReadOnly = info.readOnly;
            user.StorageAdmin = info.storageAdmin;
            user.TenantOwner = info.tenantOwner;
            // An empty adminGroup here clears the user's admin group, whereas AddUserAccess falls
            // back to the caller's group.
            user.AdminBackupGroupId = GroupIdOf(info.adminGroup);
            user.EmailAddress = info.emailAddress;
            user.Disabled = info.disabled;
            user.ModifiedBy = callContext?.UserName;
            user.ModifiedOn = DateTime.UtcNow;
            db.AuditAccessUser.Add(new AuditAccessUsers(user.Id, "Edited", callContext?.UserName, callContext?.RemoteAddress, null, null, DateTime.UtcNow));
            // The field changes and the audit row are saved together. Brands are updated
            // afterwards, and only when a list is given, so null leaves them as they are.
            await db.SaveChangesAsync();
            if (info.brands != null)
            {
                UpdateAccessUserBrands(userName, info.brands);
            }
        }

        /// <inheritdoc />
        public void EditRoleAccess(CallContext callContext, string roleName, RoleAccessInfo roleInfo)
        {
            var role = FindRole(roleName);
            // The role is renamed only to a different, non-empty name that no other role has. The
            // description is always overwritten, even with null.
            if (!string.IsNullOrEmpty(roleInfo.name) && roleInfo.name != role.Name)
            {
                if (db.AccessRoles.Any(r => r.Name == roleInfo.name))
                {
                    throw new ArgumentException("The role " + roleInfo.name + " already exists");
                }

                role.Name = roleInfo.name;
            }

            role.Description = roleInfo.description;
            db.SaveChanges();
            logger.Info("{0} edited the access role {1}", callContext?.UserName, roleName);
        }

        /// <inheritdoc />
        public RoleAccessInfo2[] GetRoleAccess(string userName)
        {
            // With no user name, every role is returned.
            var roles = db.AccessRoles.AsQueryable();
            if (!string.IsNullOrEmpty(userName))
            {
                var userId = GetUserId(userName);
                // A user holds roles in two ways: rows in AccessUserRoles and the single
                // AccessRoleId on the user row. Filtering the roles with Contains lists a role
                // held both ways only once.
                var held = db.AccessUserRoles.Where(r => r.AccessUserId == userId).Select(r => r.AccessRoleId)
                    .Concat(db.AccessUser.Where(u => u.Id == userId && u.AccessRoleId != null).Select(u => u.AccessRoleId.Value));
                roles = roles.Where(r => held.Contains(r.Id));
            }

            // Roles are loaded sorted by name before projection, so each role's rights are fetched
            // separately.
            return roles.OrderBy(r => r.Name).ToList()
                .Select(r => new RoleAccessInfo2 { name = r.Name, description = r.Description, rights = GetAccessRoleRights(r.Id).ToArray() })
                .ToArray();
        }

        /// <inheritdoc />
        public void AddGroupAccess(CallContext callContext, string groupName, string description)
        {
            if (FindAccessGroup(groupName) != null)
            {
                throw new ArgumentException("The access group " + groupName + " already exists");
            }

            // The existence check and this insert are separate statements. The insert runs at once
            // with @p0 and @p1 as parameters.
            db.Database.ExecuteSqlCommand("INSERT INTO AccessGroup (Name, Description) VALUES (@p0, @p1)", groupName, description);
            logger.Info("{0} added the access group {1}", callContext?.UserName, groupName);
        }

        /// <inheritdoc />
        public void EditGroupAccess(CallContext callContext, string groupName, GroupAccessInfo info)
        {
            var groupId = RequireAccessGroup(groupName);
            // An empty new name keeps the current name, and only a real rename is checked for a
            // clash.
            var newName = string.IsNullOrEmpty(info.name) ? groupName : info.name;
            if (newName != groupName && FindAccessGroup(newName) != null)
            {
                throw new ArgumentException("The access group " + newName + " already exists");
            }

            db.Database.ExecuteSqlCommand("UPDATE AccessGroup SET Name = @p0, Description = @p1 WHERE Id = @p2", newName, info.description, groupId);
            // A null user list leaves the members unchanged. A non-null list, even an empty one,
            // replaces them: all member rows are deleted, and then each distinct name is inserted.
            // Names that differ only in case count once, so ["ann", "ANN", "bob"] inserts two
            // rows.
            if (info.users != null)
            {
                db.Database.ExecuteSqlCommand("DELETE FROM AccessGroupUser WHERE AccessGroupId = @p0", groupId);
                foreach (var user in info.users.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    db.Database.ExecuteSqlCommand("INSERT INTO AccessGroupUser (AccessGroupId, AccessUserId) VALUES (@p0, @p1)", groupId, GetUserId(user));
                }
            }

            logger.Info("{0} edited the access group {1}", callContext?.UserName, groupName);
        }

        /// <inheritdoc />
        public void RemoveGroupAccess(CallContext callContext, string groupName)
        {
            var groupId = RequireAccessGroup(groupName);
            // Member rows are deleted before the group row, so no AccessGroupUser row is left
            // pointing at a removed group.
            db.Database.ExecuteSqlCommand("DELETE FROM AccessGroupUser WHERE AccessGroupId = @p0", groupId);
            db.Database.ExecuteSqlCommand("DELETE FROM AccessGroup WHERE Id = @p0", groupId);
            logger.Info("{0} removed the access group {1}", callContext?.UserName, groupName);
        }

        /// <inheritdoc />
        public GroupAccessInfo[] GetGroupAccess(string userName)
        {
            // Every group is loaded sorted by name. For a given user, the list is then filtered in
            // memory by the names of that user's groups.
            var groups = db.Database.SqlQuery<AccessGroupRow>("SELECT Id, Name, Description FROM AccessGroup ORDER BY Name").ToList();
            if (!string.IsNullOrEmpty(userName))
            {
                var mine = AccessGroupsOf(GetUserId(userName));
                groups = groups.Where(g => mine.Contains(g.Name)).ToList();
            }

            // Each group's members come from a separate query that leaves out deleted users and
            // sorts by name.
            return groups.Select(g => new GroupAccessInfo
            {
                name = g.Name,
                description = g.Description,
                users = db.Database.SqlQuery<string>(
                    "SELECT u.Name FROM AccessGroupUser gu JOIN AccessUser u ON u.Id = gu.AccessUserId WHERE gu.AccessGroupId = @p0 AND u.Deleted = 0 ORDER BY u.Name", g.Id).ToArray()
            }).ToArray();
        }

        /// <inheritdoc />
        public void AddGroupsToUserAccess(CallContext callContext, string userName, string[] groups)
        {
            // Each group name must exist. Existing memberships are kept unchanged, since AddMember
            // skips pairs that are already there.
            var userId = GetUserId(userName);
            foreach (var group in groups)
            {
                AddMember(RequireAccessGroup(group), userId);
            }
        }

        /// <inheritdoc />
        public void AddUsersToGroupAccess(CallContext callContext, string groupName, string[] users)
        {
            // The group is resolved once, and each user is added through AddMember, so repeated
            // names add no duplicates.
            var groupId = RequireAccessGroup(groupName);
            foreach (var user in users)
            {
                AddMember(groupId, GetUserId(user));
            }
        }

        /// <inheritdoc />
        public void RemoveUsersFromGroupsAccess(string[] users, string[] groups)
        {
            // Each group name must exist. Deleting a pair that is not there changes nothing.
            foreach (var group in groups)
            {
                var groupId = RequireAccessGroup(group);
                foreach (var user in users)
                {
                    db.Database.ExecuteSqlCommand("DELETE FROM AccessGroupUser WHERE AccessGroupId = @p0 AND AccessUserId = @p1", groupId, GetUserId(user));
                }
            }
        }

        private void AddMember(int groupId, int userId)
        {
            // The insert and its NOT EXISTS test are one statement, so a pair is added only when
            // it is absent. Calling it twice with the same ids leaves one row.
            db.Database.ExecuteSqlCommand(
                "INSERT INTO AccessGroupUser (AccessGroupId, AccessUserId) SELECT @p0, @p1 FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM AccessGroupUser WHERE AccessGroupId = @p0 AND AccessUserId = @p1)",
                groupId, userId);
        }

        /// <summary>
        /// Returns the names of the user's access groups, sorted by name.
        /// </summary>
        private string[] AccessGroupsOf(int userId)
        {
            return db.Database.SqlQuery<string>(
                "SELECT g.Name FROM AccessGroupUser gu JOIN AccessGroup g ON g.Id = gu.AccessGroupId WHERE gu.AccessUserId = @p0 ORDER BY g.Name", userId).ToArray();
        }

        private int? FindAccessGroup(string groupName)
        {
            // Projecting to int? makes FirstOrDefault return null instead of 0 when no group has
            // this name.
            return db.Database.SqlQuery<int>("SELECT Id FROM AccessGroup WHERE Name = @p0", groupName).Select(id => (int?)id).FirstOrDefault();
        }

        private int RequireAccessGroup(string groupName)
        {
            return FindAccessGroup(groupName) ?? throw new ArgumentException("The access group " + groupName + " does not exist");
        }

        private int? GroupIdOf(string groupName)
        {
            // A null or empty name means no group, not an error.
            if (string.IsNullOrEmpty(groupName))
            {
                return null;
            }

            // Deleted groups are ignored. The int? cast turns a missing group into null, so the
            // throw after ?? is reached.
            return db.BackupGroup.Where(g => g.Name == groupName && !g.Deleted).Select(g => (int?)g.Id).FirstOrDefault()
                   ?? throw new ArgumentException("The group " + groupName + " does not exist");
        }

        /// <summary>A row of the table AccessGroup.</summary>
        private class AccessGroupRow
        {
            /// <summary>
            /// The property names match the columns of the SELECT, so SqlQuery can fill them by
            /// name.
            /// </summary>
            public int Id { get; set; }

            public string Name { get; set; }

            public string Description { get; set; }
        }
    }
}
