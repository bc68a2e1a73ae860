/*
 * Resolves IAccountManager from a scope of Container() and tests it on accounts written directly
 * to the database. One account is saved through the BackupAccount record, three through the entity
 * set. It checks that a password changes only when the old one is given. It also checks that the
 * account list pages and filters by name, that a limit change reports the names it could not find,
 * and that CheckAccounts keeps only names that exist.
 */
using System;
using System.Linq;

using Garmevan.StoragePlatform.AccountServer.DataAccess;
using Garmevan.StoragePlatform.AccountServer.DataAccess.Enums;
using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.AccountServer.Models;

using Garmevan.StoragePlatform.AccountServerProtocol;

using Microsoft.Extensions.DependencyInjection;

using Xunit;

namespace Garmevan.StoragePlatform.AccountServer.Tests
{
    /// <summary>An account's password as its client changes it (old password required) and the console checks it.</summary>
    public class AccountManagerTests : DatabaseTestBase
    {
        [Fact]
        public void APasswordChangesOnlyWithTheOldOne()
        {
            using (var provider = Container())
            using (var scope = provider.CreateScope())
            {
                // The group is written in its own short-lived context; only its id is kept for the
                // manager's calls.
                int groupId;
                using (var db = new StoragePlatformEntities())
                {
                    var group = db.BackupGroup.Add(new BackupGroups { Name = "passwords", GroupType = (int)GroupType.Group, GroupGuid = Guid.NewGuid(), CreatedOn = DateTime.UtcNow });
                    db.SaveChanges();
                    groupId = group.Id;
                }

                // The hash comes from AccountManager.HashPassword so the manager's checks compare
                // hashes made the same way.
                var account = new BackupAccount { Guid = Guid.NewGuid().ToString(), AccountName = "desktop", BackupGroupId = groupId, CreatedOn = DateTime.UtcNow, PasswordHash = AccountManager.HashPassword("first") };
                account.Save();

                var manager = scope.ServiceProvider.GetRequiredService<IAccountManager>();
                // A wrong old password throws ApplicationException; the next line shows the first
                // password still holds.
                Assert.Throws<ApplicationException>(() => manager.ChangePassword(account.Guid, "wrong", "second"));
                Assert.True(manager.IsUserPassword(groupId, "desktop", "first"));

                manager.ChangePassword(account.Guid, "first", "second");
                // VerifyPassword looks the account up by Guid and IsUserPassword by group and
                // name; both see the new password.
                Assert.False(manager.VerifyPassword(account.Guid, "first"));
                Assert.True(manager.IsUserPassword(groupId, "desktop", "second"));
            }
        }

        [Fact]
        public void TheAccountListIsPagedAndFilteredAndChangesReportTheNamesNotFound()
        {
            using (var provider = Container())
            using (var scope = provider.CreateScope())
            {
                int groupId;
                using (var db = new StoragePlatformEntities())
                {
                    var group = db.BackupGroup.Add(new BackupGroups { Name = "paged" + Guid.NewGuid().ToString("N"), GroupType = (int)GroupType.Group, GroupGuid = Guid.NewGuid(), CreatedOn = DateTime.UtcNow });
                    db.SaveChanges();
                    groupId = group.Id;
                    // Inserted out of order, so the a, b, c seen below comes from sorting by name.
                    foreach (var name in new[] { "c", "a", "b" })
                    {
                        db.BackupAccount.Add(new BackupAccounts { Guid = Guid.NewGuid().ToString(), AccountName = name, BackupGroupId = groupId, CreatedOn = DateTime.UtcNow });
                    }

                    db.SaveChanges();
                }

                var manager = scope.ServiceProvider.GetRequiredService<IAccountManager>();
                // Pages start at 1: page 1 of size 2 gives a and b, page 2 gives the remaining c.
                Assert.Equal(new[] { "a", "b" }, manager.GetUserDataList(groupId, null, 1, 2).Select(a => a.accountName));
                Assert.Equal(new[] { "c" }, manager.GetUserDataList(groupId, null, 2, 2).Select(a => a.accountName));
                // The filter "b" keeps only the account of that name.
                Assert.Equal(new[] { "b" }, manager.GetUserDataList(groupId, "b", 1, 10).Select(a => a.accountName));

                // Only "missing" is reported, while "a" gets the limit of 500.
                var errors = manager.UpdateUsersLimit(groupId, new[] { "a", "missing" }, 500);
                Assert.Equal(new[] { "missing" }, errors.Select(e => e.userName));
                Assert.Equal(500, manager.GetUserSettings(groupId, "a").limit);
                // Returns the given names that exist, in the order given: "a" and "c" out of "a",
                // "missing", "c".
                Assert.Equal(new[] { "a", "c" }, manager.CheckAccounts(groupId, new[] { "a", "missing", "c" }));
            }
        }
    }
}
