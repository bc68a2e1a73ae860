/*
 * Keeps console users' access to the account server's database: who a user is, which role rights
 * they hold on which backup groups, their admin scope, brands and password. GetUserId and FindRole
 * turn names into rows and throw ArgumentException for unknown ones. The rights readers work in
 * layers: GetAccessRoleRights lists one role's rights, GetAccessUserRights spreads them over
 * groups, and HasAccessUserRightsInBackupGroup puts admin rules in front of that. Changes made
 * through entities are written by one SaveChanges per method, while role rights go straight to the
 * database through raw SQL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.Common;

using NLog;

using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.AccountServer
{
    /// <summary>
    /// Console users and their rights over the account server's database: a user holds access roles on groups
    /// (AccessUserRoles), a role gives rights (AccessRoleRight: the lower-case names of the methods it allows), and a
    /// role held on a group counts on every group below it.
    /// </summary>
    public partial class AccessManager : IAccessManager
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly StoragePlatformEntities db;

        /// <summary>Creates the manager over the database.</summary>
        public AccessManager(StoragePlatformEntities db)
        {
            this.db = db;
        }

        /// <inheritdoc />
        public int GetUserId(string userName)
        {
            // Only users not marked Deleted count. The nullable projection turns "no row" into
            // null, so the caller gets the ArgumentException instead of an Id of zero.
            return db.AccessUser.Where(u => u.Name == userName && !u.Deleted).Select(u => (int?)u.Id).FirstOrDefault()
                ?? throw new ArgumentException("The user " + userName + " does not exist");
        }

        /// <inheritdoc />
        public List<string> GetAccessRoleRights(int roleId)
        {
            // Rights are read with raw SQL and lower-cased, so AddRightsToRoleAccess can compare
            // them with a lower-cased name. The column is quoted with backticks because RIGHT is
            // an SQL keyword.
            return db.Database.SqlQuery<string>("SELECT `Right` FROM AccessRoleRight WHERE AccessRoleId = @p0", roleId)
                .Select(r => r.ToLowerInvariant()).ToList();
        }

        /// <inheritdoc />
        public Dictionary<int, List<string>> GetAccessUserRights(int userId)
        {
            var result = new Dictionary<int, List<string>>();
            // Each holding is one role on one group. That role's rights are given to every group
            // GetChildGroupsFunc returns for the held group, then merged per group. For example,
            // role A (read, write) held on group 1 whose children are 1 and 2, plus role B (write,
            // delete) on group 2, gives group 1 read and write, and group 2 read, write and
            // delete.
            var holdings = db.AccessUserRoles.Where(r => r.AccessUserId == userId).Select(r => new { r.AccessRoleId, r.BackupGroupId }).ToList();
            foreach (var holding in holdings)
            {
                var rights = GetAccessRoleRights(holding.AccessRoleId);
                foreach (var groupId in db.GetChildGroupsFunc(holding.BackupGroupId).Select(g => g.Id).ToList())
                {
                    if (!result.TryGetValue(groupId, out var groupRights))
                    {
                        result[groupId] = groupRights = new List<string>();
                    }

                    // Except also drops repeats inside the role's own list, so each right appears
                    // once per group.
                    groupRights.AddRange(rights.Except(groupRights).ToList());
                }
            }

            return result;
        }

        /// <inheritdoc />
        public Dictionary<int, List<string>> GetAccessUserRights(string userName)
        {
            return GetAccessUserRights(GetUserId(userName));
        }

        /// <inheritdoc />
        public bool HasAccessUserRightsInBackupGroup(int groupId, string userName)
        {
            var user = db.AccessUser.FirstOrDefault(u => u.Name == userName && !u.Deleted);
            if (user == null)
            {
                return false;
            }

            // An admin with no admin group passes for any group Id at all.
            if (user.Admin && !user.AdminBackupGroupId.HasValue)
            {
                return true;
            }

            // This test reads AdminBackupGroupId whatever the Admin flag holds, and passes for
            // every group GetChildGroupsFunc returns for it.
            if (user.AdminBackupGroupId.HasValue && db.GetChildGroupsFunc(user.AdminBackupGroupId.Value).Any(g => g.Id == groupId))
            {
                return true;
            }

            // Any role that reaches the group counts, even one with no rights, since only the key
            // is tested.
            return GetAccessUserRights(user.Id).ContainsKey(groupId);
        }

        /// <inheritdoc />
        public string[] GetAccessUserBackupGroupNames(CallContext callContext)
        {
            // A user Id already on the call context saves the name lookup, which would throw for
            // an unknown user. Only groups the user holds a role on directly are listed, not their
            // children, and deleted groups are left out.
            var userId = callContext.UserId ?? GetUserId(callContext.UserName);
            return (from r in db.AccessUserRoles
                    join g in db.BackupGroup on r.BackupGroupId equals g.Id
                    where r.AccessUserId == userId && !g.Deleted
                    select g.Name).Distinct().OrderBy(n => n).ToArray();
        }

        /// <inheritdoc />
        public void RemoveUserAccess(CallContext callContext, string userName)
        {
            var user = db.AccessUser.FirstOrDefault(u => u.Name == userName && !u.Deleted) ?? throw new ArgumentException("The user " + userName + " does not exist");
            // The names are compared ignoring case. With no call context the comparison is against
            // null, so the removal goes ahead.
            if (string.Equals(user.Name, callContext?.UserName, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("A user cannot remove itself");
            }

            // The user row is kept and only marked Deleted. Its roles, groups and brands are
            // removed outright, and all of it, with the audit row, is written by the one
            // SaveChanges.
            db.AccessUserRoles.RemoveRange(db.AccessUserRoles.Where(r => r.AccessUserId == user.Id));
            db.AccessUserBackupGroups.RemoveRange(db.AccessUserBackupGroups.Where(g => g.AccessUserId == user.Id));
            db.AccessUserBrand.RemoveRange(db.AccessUserBrand.Where(b => b.AccessUserId == user.Id));
            user.Deleted = true;
            user.ModifiedBy = callContext?.UserName;
            db.AuditAccessUser.Add(new AuditAccessUsers(user.Id, "Deleted", callContext?.UserName, callContext?.RemoteAddress, user.Name, string.Empty, DateTime.UtcNow));
            db.SaveChanges();
            logger.Info("{0} removed the console user {1}", callContext?.UserName, userName);
        }

        /// <inheritdoc />
        /// <remarks>
        /// The rules of the setup's strong password (its ControlPassword): an upper-case and a lower-case letter, a
        /// digit and a character that is none of these.
        /// </remarks>
        public bool CheckPasswordComplexity(string password)
        {
            // \W matches any character that is not a letter, digit or underscore, so an underscore
            // does not meet the last rule: Abc1! passes and Abc1_ fails. Singleline lets .* run
            // across line breaks. Null fails.
            return password != null && Regex.IsMatch(password, @"^(?=.*[A-Z])(?=.*[a-z])(?=.*[0-9])(?=.*\W).*$", RegexOptions.Singleline);
        }

        /// <inheritdoc />
        public void AddRoleAccess(CallContext callContext, string roleName, string description)
        {
            if (db.AccessRoles.Any(r => r.Name == roleName))
            {
                throw new ArgumentException("The role " + roleName + " already exists");
            }

            // The role starts with no rights; AddRightsToRoleAccess gives them.
            db.AccessRoles.Add(new AccessRoles { Name = roleName, Description = description });
            db.SaveChanges();
            logger.Info("{0} added the access role {1}", callContext?.UserName, roleName);
        }

        /// <inheritdoc />
        public void RemoveRoleAccess(CallContext callContext, string roleName)
        {
            var role = FindRole(roleName);
            // Holdings and users' AccessRoleId references are cleared before the role itself is
            // removed. The rights are deleted at once through raw SQL, while the other changes
            // wait for SaveChanges.
            db.AccessUserRoles.RemoveRange(db.AccessUserRoles.Where(r => r.AccessRoleId == role.Id));
            foreach (var user in db.AccessUser.Where(u => u.AccessRoleId == role.Id).ToList())
            {
                user.AccessRoleId = null;
            }

            db.Database.ExecuteSqlCommand("DELETE FROM AccessRoleRight WHERE AccessRoleId = @p0", role.Id);
            db.AccessRoles.Remove(role);
            db.SaveChanges();
            logger.Info("{0} removed the access role {1}", callContext?.UserName, roleName);
        }

        /// <inheritdoc />
        public void AddRightsToRoleAccess(CallContext callContext, string roleName, string[] rights)
        {
            var role = FindRole(roleName);
            var held = GetAccessRoleRights(role.Id);
            // Empty names are skipped, and names that differ only in case count once. A right
            // already held in any case is not inserted again; a new one is stored in the case
            // given. The SQL runs at once, so no SaveChanges is needed.
            foreach (var right in rights.Where(r => !string.IsNullOrEmpty(r)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (!held.Contains(right.ToLowerInvariant()))
                {
                    db.Database.ExecuteSqlCommand("INSERT INTO AccessRoleRight (AccessRoleId, `Right`) VALUES (@p0, @p1)", role.Id, right);
                }
            }

            logger.Info("{0} gave the access role {1} the rights {2}", callContext?.UserName, roleName, string.Join(", ", rights));
        }

        /// <inheritdoc />
        public void RemoveRightsFromRoleAccess(CallContext callContext, string roleName, string[] rights)
        {
            var role = FindRole(roleName);
            foreach (var right in rights)
            {
                // Each right is deleted by its name as given. A name the role does not hold
                // deletes nothing.
                db.Database.ExecuteSqlCommand("DELETE FROM AccessRoleRight WHERE AccessRoleId = @p0 AND `Right` = @p1", role.Id, right);
            }

            logger.Info("{0} took the rights {2} from the access role {1}", callContext?.UserName, roleName, string.Join(", ", rights));
        }

        /// <inheritdoc />
        public string[] GetAdminBackupGroups(CallContext callContext)
        {
            // Groups come from BackupGroupByAdminUser, matched by the caller's name rather than an
            // Id. Deleted groups are left out.
            return (from a in db.BackupGroupByAdminUser
                    join g in db.BackupGroup on a.Id equals g.Id
                    where a.AccessUser == callContext.UserName && !g.Deleted
                    select g.Name).Distinct().OrderBy(n => n).ToArray();
        }

        /// <inheritdoc />
        /// <remarks>The rules of the console's user edit (api/access/users): eight characters at least and complex.</remarks>
        public void ChangePassword(CallContext callContext, string newPassword)
        {
            // Only the caller's own password can change. Length is checked before complexity, so a
            // short password reports the length error.
            var user = db.AccessUser.FirstOrDefault(u => u.Name == callContext.UserName && !u.Deleted) ?? throw new ArgumentException("The user " + callContext.UserName + " does not exist");
            if (newPassword == null || newPassword.Length < 8)
            {
                throw new ArgumentException(Properties.Resources.The_password_field_must_have_a_minimum_length_of_8);
            }

            if (!CheckPasswordComplexity(newPassword))
            {
                throw new ArgumentException(Properties.Resources.Password_complexity_rules_are_not_met);
            }

            // The stored value is the Base64 text of the MD5 hash of the password.
            user.PasswordHash = newPassword.ToMD5Hash().ToBase64();
            user.ModifiedBy = callContext.UserName;
            db.AuditAccessUser.Add(new AuditAccessUsers(user.Id, "Password changed", callContext.UserName, callContext.RemoteAddress, null, null, DateTime.UtcNow));
            db.SaveChanges();
        }

        /// <inheritdoc />
        public void UpdateAccessUserBrands(string userName, string[] brandIds)
        {
            var userId = GetUserId(userName);
            // Brands held but not listed are removed, listed brands not held are added once, and
            // the rest stay. For example, held a and b with the list b, c, c removes a and adds c.
            var held = db.AccessUserBrand.Where(b => b.AccessUserId == userId).ToList();
            db.AccessUserBrand.RemoveRange(held.Where(b => !brandIds.Contains(b.BrandId)));
            foreach (var brandId in brandIds.Distinct().Where(id => held.All(b => b.BrandId != id)))
            {
                db.AccessUserBrand.Add(new AccessUserBrands { AccessUserId = userId, BrandId = brandId });
            }

            db.SaveChanges();
        }

        private AccessRoles FindRole(string roleName)
        {
            // Throws ArgumentException for an unknown role, so callers need no null check.
            return db.AccessRoles.FirstOrDefault(r => r.Name == roleName) ?? throw new ArgumentException("The role " + roleName + " does not exist");
        }
    }
}
