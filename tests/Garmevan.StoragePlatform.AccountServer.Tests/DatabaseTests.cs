using System;
using System.Collections;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

using Garmevan.StoragePlatform.AccountServer.DataAccess.Enums;
using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.AccountServer.Models.DbAccess;

using MySql.Data.MySqlClient;

using Xunit;

namespace Garmevan.StoragePlatform.AccountServer.Tests
{
    /// <summary>
    /// The account server's database on MariaDB (App.config; scripts/mariadb.sh starts the server): DBManager creates
    /// it with its schema on first start, and the entities write and read it.
    /// </summary>
    public class DatabaseTests : DatabaseTestBase
    {
        [Fact]
        public void FirstStartCreatesTheDatabaseWithItsSchema()
        {
            var manager = FirstStart();
            Assert.True(DBManager.IsMySql);

            // A second start finds the database and keeps its rows.
            var region = "region " + Guid.NewGuid().ToString("N");
            using (var db = new StoragePlatformEntities())
            {
                db.Region.Add(new Regions { Name = region });
                db.SaveChanges();
            }
            manager.EnsureDatabasesExist();
            manager.HealthCheck();
            using (var db = new StoragePlatformEntities())
            {
                Assert.True(db.Region.Any(r => r.Name == region));
            }

            // Every entity set of the model reads its table or view.
            using (var db = new StoragePlatformEntities())
            {
                foreach (var set in typeof(StoragePlatformEntities).GetProperties().Where(p => p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(DbSet<>)))
                {
                    foreach (var row in (IEnumerable)set.GetValue(db))
                    {
                    }
                }
            }
        }

        [Fact]
        public async Task EntitiesAreWrittenAndReadBackThroughIDbAccess()
        {
            FirstStart();
            var name = Guid.NewGuid().ToString("N");
            int poolId, groupId, accountId, userId;
            using (var context = new StoragePlatformEntities())
            {
                IDbAccess db = new DbAccess(context);
                var pool = db.StoragePool.Add(new StoragePools { Name = "pool " + name, SpaceManagementType = 1, Threshold = 80 });
                await db.SaveChangesAsync();
                var group = db.BackupGroup.Add(new BackupGroups { Name = "group " + name, GroupType = (int)GroupType.Group, GroupGuid = Guid.NewGuid(), CreatedOn = DateTime.UtcNow, StoragePoolId = pool.Id });
                await db.SaveChangesAsync();
                var account = db.BackupAccount.Add(new BackupAccounts { Guid = name, AccountName = "account " + name, BackupGroupId = group.Id, CreatedOn = DateTime.UtcNow });
                var user = db.AccessUser.Add(new AccessUsers { Name = "user " + name, AdminBackupGroupId = group.Id, UserGuid = Guid.NewGuid(), CreatedOn = DateTime.UtcNow });
                context.BackupGroupStoragePools.Add(new BackupGroupStoragePools { BackupGroupId = group.Id, StoragePoolId = pool.Id });
                await db.SaveChangesAsync();
                poolId = pool.Id; groupId = group.Id; accountId = account.Id; userId = user.Id;
            }

            using (var context = new StoragePlatformEntities())
            {
                IDbAccess db = new DbAccess(context);
                Assert.Equal("pool " + name, (await db.StoragePool.SingleOrDefaultAsync(poolId)).Name);
                Assert.Equal("account " + name, (await db.BackupAccount.SingleOrDefaultAsync(a => a.Guid == name)).AccountName);
                Assert.Equal(userId, (await db.AccessUser.SingleOrDefaultAsync(u => u.Name == "user " + name)).Id);
                var group = await db.BackupGroup.GetGroupAsync(groupId);
                Assert.Equal(accountId, group.BackupAccount.Single().Id);
                Assert.Equal(poolId, db.StoragePool.GetStoragePoolsForCollection(groupId).Single().Id);

                // The views join the rows.
                Assert.Equal("group " + name, context.BackupAccountInfo.Single(a => a.Guid == name).BackupGroup);
                Assert.Equal(groupId, context.BackupGroupByAdminUser.Single(g => g.AccessUser == "user " + name).Id);
                Assert.Equal("pool " + name, context.BackupGroupInfo.Single(g => g.Id == groupId).StoragePool);
            }
        }

        [Fact]
        public async Task OnlyACollectionWithoutLimitsIsOpenForSignup()
        {
            FirstStart();
            using (var context = new StoragePlatformEntities())
            {
                IDbAccess db = new DbAccess(context);
                var plugin = context.Plugin.Add(new Features { Description = "feature", ShortName = "F" + Guid.NewGuid().ToString("N").Substring(0, 8) });
                var collection = db.BackupGroup.Add(new BackupGroups { Name = "collection", GroupType = (int)GroupType.Collection, MaxUsers = -1, GroupGuid = Guid.NewGuid(), CreatedOn = DateTime.UtcNow });
                await db.SaveChangesAsync();
                var allocation = context.BackupGroupPlugin.Add(new BackupGroupPlugins { BackupGroupId = collection.Id, PluginId = plugin.Id, Allocated = -1 });
                await db.SaveChangesAsync();
                Assert.True(await db.BackupGroup.DoesCollectionHaveUnlimitedLicencesForSignup(collection.Id));

                // A new collection copies the parent's limits and allocations.
                var child = await db.BackupGroup.CreateCollectionNewFromParentAsync("child", collection);
                await db.BackupGroup.CopyFeaturesAndLicencesFromParentAsync(child.Id);
                Assert.True(await db.BackupGroup.DoesCollectionHaveUnlimitedLicencesForSignup(child.Id));
                Assert.True(await db.BackupGroup.DoesGroupWithNameExistAsync(collection.Id, "child"));

                allocation.Allocated = 10;
                await db.SaveChangesAsync();
                Assert.False(await db.BackupGroup.DoesCollectionHaveUnlimitedLicencesForSignup(collection.Id));

                collection.MaxUsers = 5;
                allocation.Allocated = -1;
                await db.SaveChangesAsync();
                Assert.False(await db.BackupGroup.DoesCollectionHaveUnlimitedLicencesForSignup(collection.Id));
            }
        }

        [Fact]
        public void GroupTreeQueryReturnsTheGroupAndTheGroupsBeneathIt()
        {
            FirstStart();
            using (var db = new StoragePlatformEntities())
            {
                BackupGroups Add(string name, int? parentId)
                {
                    var g = db.BackupGroup.Add(new BackupGroups { Name = name, GroupType = (int)GroupType.Group, ParentId = parentId, GroupGuid = Guid.NewGuid(), CreatedOn = DateTime.UtcNow });
                    db.SaveChanges();
                    return g;
                }
                var root = Add("root", null);
                var child = Add("child", root.Id);
                var grandChild = Add("grandchild", child.Id);
                var other = Add("other", null);

                var ids = db.GetChildGroupsFunc(root.Id).Select(g => g.Id).OrderBy(id => id).ToList();
                Assert.Equal(new[] { root.Id, child.Id, grandChild.Id }, ids);

                // The query composes with the entity sets, as the callers use it.
                var names = (from g in db.BackupGroup
                             join c in db.GetChildGroupsFunc(child.Id) on g.Id equals c.Id
                             select g.Name).OrderBy(n => n).ToList();
                Assert.Equal(new[] { "child", "grandchild" }, names);

                Assert.Equal("root/child/grandchild", db.BackupGroupPath.Single(p => p.Id == grandChild.Id).GroupPath);
            }
        }

        [Fact]
        public void OnlyADatabaseOfALaterMigrationIsNewerThanTheStoragePlatform()
        {
            FirstStart();
            Assert.False(DBManager.IsDatabaseNewerThanSP(DBManager.ConnectionString));

            // A newer Storage Platform has brought the database to a later migration.
            const string later = "999999999999999_Later";
            using (var connection = new MySqlConnection(DBManager.ConnectionString))
            {
                connection.Open();
                var insert = new MySqlCommand("INSERT INTO `__MigrationHistory` (MigrationId, ContextKey, ProductVersion) VALUES (@id, 'test', '6.4.4')", connection);
                insert.Parameters.AddWithValue("@id", later);
                insert.ExecuteNonQuery();
                try
                {
                    Assert.True(DBManager.IsDatabaseNewerThanSP(DBManager.ConnectionString));
                }
                finally
                {
                    var delete = new MySqlCommand("DELETE FROM `__MigrationHistory` WHERE MigrationId = @id", connection);
                    delete.Parameters.AddWithValue("@id", later);
                    delete.ExecuteNonQuery();
                }
            }
        }
    }
}
