/*
 * Drives AccessManager against the database in two ways. First, a role is created, given rights
 * and removed, and the rights a user holds through it are read by group. Second, console users and
 * access groups are created and linked from both sides, and the groups one user sees are read
 * back. Every name carries a Guid suffix so runs on a shared database do not collide. Repeated
 * names must raise ArgumentException.
 */
using System;
using System.Linq;

using Garmevan.StoragePlatform.AccountServer.DataAccess.Enums;
using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.Common;

using Xunit;

namespace Garmevan.StoragePlatform.AccountServer.Tests
{
    /// <summary>
    /// Access roles as the console edits them (service.AddRoleAccess and its neighbours): a role's rights reach the
    /// users who hold it on a group, rights are case-insensitive method names, and a removed role leaves no rights.
    /// </summary>
    public class AccessManagerTests : DatabaseTestBase
    {
        [Fact]
        public void ARolesRightsReachItsHoldersUntilTheRoleIsRemoved()
        {
            FirstStart();
            using (var db = new StoragePlatformEntities())
            {
                var suffix = Guid.NewGuid().ToString("N");
                var group = db.BackupGroup.Add(new BackupGroups { Name = "g" + suffix, GroupType = (int)GroupType.Group, GroupGuid = Guid.NewGuid(), CreatedOn = DateTime.UtcNow });
                var user = db.AccessUser.Add(new AccessUsers { Name = "u" + suffix, UserGuid = Guid.NewGuid(), CreatedOn = DateTime.UtcNow });
                db.SaveChanges();
                // The caller context carries only a user name here; the second test also sets
                // Admin.
                var admin = new CallContext { UserName = "admin" };

                var manager = new AccessManager(db);
                manager.AddRoleAccess(admin, "r" + suffix, "a role");
                Assert.Throws<ArgumentException>(() => manager.AddRoleAccess(admin, "r" + suffix, "again"));
                var role = db.AccessRoles.Single(r => r.Name == "r" + suffix);
                // The user is given the role on the group through the entity set directly.
                db.AccessUserRoles.Add(new AccessUserRoles { AccessUserId = user.Id, AccessRoleId = role.Id, BackupGroupId = group.Id });
                db.SaveChanges();

                // Two of the three rights differ only in case, so they collapse into one
                // lowercased entry: "service.GetGroups" and "SERVICE.GETGROUPS" both become
                // "service.getgroups".
                manager.AddRightsToRoleAccess(admin, role.Name, new[] { "service.GetGroups", "SERVICE.GETGROUPS", "service.AddGroup" });
                // Rights are read as a map from group id to names; they are sorted because their
                // order is not part of the result.
                Assert.Equal(new[] { "service.addgroup", "service.getgroups" }, manager.GetAccessUserRights(user.Id)[group.Id].OrderBy(r => r));

                // Removing "service.AddGroup" also removes its lowercased form "service.addgroup",
                // leaving one right.
                manager.RemoveRightsFromRoleAccess(admin, role.Name, new[] { "service.AddGroup" });
                Assert.Equal(new[] { "service.getgroups" }, manager.GetAccessUserRights(user.Id)[group.Id]);

                manager.RemoveRoleAccess(admin, role.Name);
                // With the role gone, the user has no entry for any group and the role has no
                // rights; removing it again throws.
                Assert.Empty(manager.GetAccessUserRights(user.Id));
                Assert.Empty(manager.GetAccessRoleRights(role.Id));
                Assert.Throws<ArgumentException>(() => manager.RemoveRoleAccess(admin, role.Name));
            }
        }

        [Fact]
        public void AConsoleUserNeedsAFreeNameAndAComplexPasswordAndSeesOnlyItsAccessGroups()
        {
            FirstStart();
            using (var db = new StoragePlatformEntities())
            {
                var suffix = Guid.NewGuid().ToString("N");
                var admin = new CallContext { UserName = "admin", Admin = true };
                var manager = new AccessManager(db);

                // "simple" is refused as a password while "Complex#1" below is accepted for the
                // same name.
                Assert.Throws<ArgumentException>(() => manager.AddUserAccess(admin, "u" + suffix, "User", null, "simple", false, false, null));
                manager.AddUserAccess(admin, "u" + suffix, "User", null, "Complex#1", false, false, null);
                // A second user with a name already taken is refused, whatever its other values.
                Assert.Throws<ArgumentException>(() => manager.AddUserAccess(admin, "u" + suffix, "Again", null, "Complex#1", false, false, null));
                manager.AddUserAccess(admin, "v" + suffix, "Other", null, "Complex#2", false, false, null);

                manager.AddGroupAccess(admin, "mine" + suffix, "the user's");
                manager.AddGroupAccess(admin, "theirs" + suffix, "not the user's");
                Assert.Throws<ArgumentException>(() => manager.AddGroupAccess(admin, "mine" + suffix, "again"));
                // "u" is listed twice; the users read back below show it only once.
                manager.AddUsersToGroupAccess(admin, "mine" + suffix, new[] { "u" + suffix, "v" + suffix, "u" + suffix });
                // Links from the user's side: v joins "theirs" in addition to "mine".
                manager.AddGroupsToUserAccess(admin, "v" + suffix, new[] { "theirs" + suffix });

                var groups = manager.GetGroupAccess("u" + suffix);
                Assert.Equal(new[] { "mine" + suffix }, groups.Select(g => g.name));
                // "mine" lists its users as u then v.
                Assert.Equal(new[] { "u" + suffix, "v" + suffix }, groups.Single().users);

                // This removal takes no caller context; it removes u from "mine" and leaves v in
                // both groups.
                manager.RemoveUsersFromGroupsAccess(new[] { "u" + suffix }, new[] { "mine" + suffix });
                Assert.Empty(manager.GetGroupAccess("u" + suffix));
                Assert.Equal(new[] { "mine" + suffix, "theirs" + suffix }, manager.GetGroupAccess("v" + suffix).Select(g => g.name));
            }
        }
    }
}
