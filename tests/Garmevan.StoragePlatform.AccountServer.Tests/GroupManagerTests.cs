/*
 * Four tests add groups and accounts directly through StoragePlatformEntities after FirstStart.
 * Each then runs a GroupManager over that same context, with a fresh LegacyMapper. They cover
 * storage limits, moving a group between collections, adding groups from the console, and moving
 * accounts by name. The last two build names from a new guid, so their rows stay apart from those
 * other tests leave in the shared database.
 */
using System;
using System.Data.Entity;
using System.Linq;

using Garmevan.StoragePlatform.AccountServer.DataAccess.Enums;
using Garmevan.StoragePlatform.AccountServer.Models;

using Xunit;

namespace Garmevan.StoragePlatform.AccountServer.Tests
{
    /// <summary>
    /// The storage limits of groups, which the group updates check: a limited child takes its whole limit from its
    /// collection, and no limit may exceed what the collection has free or go below what the group uses.
    /// </summary>
    public class GroupManagerTests : DatabaseTestBase
    {
        [Fact]
        public void ALimitTakesItsSpaceFromTheCollectionAndMayNotExceedIt()
        {
            FirstStart();
            using (var db = new StoragePlatformEntities())
            {
                // The collection allows 100, one child is limited to 30, and the other has no
                // MaxSize.
                var collection = db.BackupGroup.Add(new BackupGroups { Name = "limits", GroupType = (int)GroupType.Collection, MaxSize = 100, GroupGuid = Guid.NewGuid(), CreatedOn = DateTime.UtcNow });
                db.SaveChanges();
                var limited = db.BackupGroup.Add(new BackupGroups { Name = "limited", GroupType = (int)GroupType.Group, ParentId = collection.Id, MaxSize = 30, GroupGuid = Guid.NewGuid(), CreatedOn = DateTime.UtcNow });
                var open = db.BackupGroup.Add(new BackupGroups { Name = "open", GroupType = (int)GroupType.Group, ParentId = collection.Id, GroupGuid = Guid.NewGuid(), CreatedOn = DateTime.UtcNow });
                db.SaveChanges();

                var manager = new GroupManager(db, new LegacyMapper());
                // Used space counts only limited children: 30 from "limited", nothing from "open".
                Assert.Equal(30, manager.GetUsedSpaceGB(collection.Id));
                // Free space is the collection's limit minus that use: 100 - 30 = 70.
                Assert.Equal(70, manager.GetFreeSpaceGB(collection.Id));
                // A group without a limit has what its collection has free.
                Assert.Equal(70, manager.GetFreeSpaceGB(open.Id));

                // Its own 30 GB and the 70 GB free: up to 100 GB.
                Assert.Throws<ArgumentException>(() => manager.SetMaximumSpace(limited.Id, 101));
                // Raising the limit to 100 uses the collection up: 100 - 100 = 0 free.
                manager.SetMaximumSpace(limited.Id, 100);
                Assert.Equal(0, manager.GetFreeSpaceGB(collection.Id));

                // The collection may not shrink below what its groups take.
                Assert.Throws<ArgumentException>(() => manager.SetMaximumSpace(collection.Id, 99));
            }
        }

        [Fact]
        public void AGroupMovesOnlyIntoAnotherCollection()
        {
            FirstStart();
            using (var db = new StoragePlatformEntities())
            {
                var from = db.BackupGroup.Add(new BackupGroups { Name = "from", GroupType = (int)GroupType.Collection, GroupGuid = Guid.NewGuid(), CreatedOn = DateTime.UtcNow });
                var to = db.BackupGroup.Add(new BackupGroups { Name = "to", GroupType = (int)GroupType.Collection, GroupGuid = Guid.NewGuid(), CreatedOn = DateTime.UtcNow });
                db.SaveChanges();
                var moving = db.BackupGroup.Add(new BackupGroups { Name = "moving", GroupType = (int)GroupType.Group, ParentId = from.Id, GroupGuid = Guid.NewGuid(), CreatedOn = DateTime.UtcNow });
                var plain = db.BackupGroup.Add(new BackupGroups { Name = "plain", GroupType = (int)GroupType.Group, ParentId = from.Id, GroupGuid = Guid.NewGuid(), CreatedOn = DateTime.UtcNow });
                db.SaveChanges();

                var manager = new GroupManager(db, new LegacyMapper());
                // The target is an ordinary group, not a collection, so the move is refused.
                Assert.Throws<ArgumentException>(() => manager.MoveGroup(moving.Id, plain.Id));
                // Moving a collection into itself is refused as well.
                Assert.Throws<ArgumentException>(() => manager.MoveGroup(from.Id, from.Id));

                manager.MoveGroup(moving.Id, to.Id);
                // The parent is read back with a query after the move.
                Assert.Equal(to.Id, db.BackupGroup.Single(g => g.Id == moving.Id).ParentId);
            }
        }

        [Fact]
        public void TheConsoleAddsGroupsAndCollectionsBelowTheRootWithUniqueNames()
        {
            FirstStart();
            using (var db = new StoragePlatformEntities())
            {
                // Kept in a variable so the added group's parent can be compared with its
                // RootGroupId.
                var mapper = new LegacyMapper();
                var manager = new GroupManager(db, mapper);
                var name = "added " + Guid.NewGuid().ToString("N").Substring(0, 8);
                // The last argument is passed true here, and IsAdminGroup reports the group as
                // admin further down.
                manager.AddBackupGroup(name, "create key", "unused", true);
                // The same name is refused even with a different key.
                Assert.Throws<ArgumentException>(() => manager.AddBackupGroup(name, "other key", "unused"));
                // A name containing a slash is refused.
                Assert.Throws<ArgumentException>(() => manager.AddBackupGroup("a/b", "key", "unused"));

                var added = db.BackupGroup.Single(g => g.Name == name);
                Assert.Equal(mapper.RootGroupId, added.ParentId);
                // The key passed in is stored on the group as given.
                Assert.Equal("create key", added.GroupKey);
                Assert.True(manager.IsAdminGroup(added.Id));
            }
        }

        [Fact]
        public void MovingAccountsReportsEachNameAndRefusesACollection()
        {
            FirstStart();
            using (var db = new StoragePlatformEntities())
            {
                var suffix = Guid.NewGuid().ToString("N");
                var collection = db.BackupGroup.Add(new BackupGroups { Name = "c" + suffix, GroupType = (int)GroupType.Collection, GroupGuid = Guid.NewGuid(), CreatedOn = DateTime.UtcNow });
                db.SaveChanges();
                var from = db.BackupGroup.Add(new BackupGroups { Name = "from" + suffix, GroupType = (int)GroupType.Group, ParentId = collection.Id, GroupGuid = Guid.NewGuid(), CreatedOn = DateTime.UtcNow });
                var to = db.BackupGroup.Add(new BackupGroups { Name = "to" + suffix, GroupType = (int)GroupType.Group, ParentId = collection.Id, GroupGuid = Guid.NewGuid(), CreatedOn = DateTime.UtcNow });
                db.SaveChanges();
                // "moving" and one "taken" start in "from"; a second "taken" already sits in "to".
                var moving = db.BackupAccount.Add(new BackupAccounts { Guid = Guid.NewGuid().ToString(), AccountName = "moving", BackupGroupId = from.Id, CreatedOn = DateTime.UtcNow });
                db.BackupAccount.Add(new BackupAccounts { Guid = Guid.NewGuid().ToString(), AccountName = "taken", BackupGroupId = from.Id, CreatedOn = DateTime.UtcNow });
                db.BackupAccount.Add(new BackupAccounts { Guid = Guid.NewGuid().ToString(), AccountName = "taken", BackupGroupId = to.Id, CreatedOn = DateTime.UtcNow });
                db.SaveChanges();

                var manager = new GroupManager(db, new LegacyMapper());
                // Accounts may not be moved straight into a collection.
                Assert.Throws<ArgumentException>(() => manager.MoveAccountsToGroup(from.Id, collection.Id, new[] { "moving" }, false));

                // One message comes back per name, in the order given: "moving" moves, "taken"
                // stays because "to" already has an account of that name, and "missing" names no
                // account in "from".
                var messages = manager.MoveAccountsToGroup(from.Id, to.Id, new[] { "moving", "taken", "missing" }, false);
                Assert.Equal(new[] { true, false, false }, messages.Select(m => m.moved));
                // AsNoTracking reads the row from the database instead of returning the tracked
                // entity, which could still hold the old group.
                Assert.Equal(to.Id, db.BackupAccount.AsNoTracking().Single(a => a.Id == moving.Id).BackupGroupId);
                // Two accounts: the one just moved and the "taken" that was already there; the
                // other "taken" stayed in "from".
                Assert.Equal(2, db.BackupAccount.Count(a => a.BackupGroupId == to.Id));
            }
        }
    }
}
