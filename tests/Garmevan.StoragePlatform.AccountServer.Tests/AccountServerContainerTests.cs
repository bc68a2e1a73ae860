/*
 * Builds the service container from AddAccountServerServices and checks the account server core on
 * the test database. FirstStart creates the schema and seed rows, and IDbAccess writes a pool,
 * group, account and user in one scope and reads them back in another. The group-tree function and
 * path view return a subtree, and ASManager starts with its timer processing the task queue. The
 * class joins the "Task queue" xUnit collection, so it does not run in parallel with other classes
 * of that collection, since ASManager works on the static state of SPTaskManager.
 */
using System;
using System.Collections;
using System.Data.Entity;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Garmevan.StoragePlatform.AccountServer.DataAccess.Enums;
using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.AccountServer.Models.DbAccess;
using Garmevan.StoragePlatform.AccountServerProtocol;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;

using Microsoft.Extensions.DependencyInjection;

using Renvinex.Utilities.Settings;

using Xunit;

namespace Garmevan.StoragePlatform.AccountServer.Tests
{
    /// <summary>
    /// The account server's core as the program joins it: the container of AddAccountServerServices (as
    /// AccountServerService.Main builds it) gives the database manager, the data access, the entities and ASManager.
    /// </summary>
    [Collection("Task queue")]
    public class AccountServerContainerTests : DatabaseTestBase
    {
        /// <summary>
        /// Each test builds its own provider; disposing it disposes the services it created.
        /// </summary>
        private static ServiceProvider BuildContainer()
        {
            var services = new ServiceCollection();
            services.AddAccountServerServices();
            return services.BuildServiceProvider();
        }

        [Fact]
        public void FirstStartCreatesTheDatabaseWithItsSchema()
        {
            FirstStart();
            using (var container = BuildContainer())
            using (var scope = container.CreateScope())
            {
                var manager = scope.ServiceProvider.GetRequiredService<IDBManager>();
                manager.HealthCheck();
                var db = scope.ServiceProvider.GetRequiredService<StoragePlatformEntities>();
                // The schema holds the root of the group tree and the server types.
                Assert.Equal(ASGlobals.ROOT_GROUP_NAME, db.BackupGroup.Single(g => g.ParentId == null && g.GroupType == (int)GroupType.Root).Name);
                // The seed holds five server types.
                Assert.Equal(5, db.ServerType.Count());

                // A second start finds the database and keeps its rows.
                var region = "region " + Guid.NewGuid().ToString("N");
                db.Region.Add(new Regions { Name = region });
                db.SaveChanges();
                // A repeated start must find the existing database and not recreate it.
                manager.EnsureDatabasesExist();
                // AsNoTracking reads from the store rather than the context's tracked entities, so
                // the row must really have survived.
                Assert.True(db.Region.AsNoTracking().Any(r => r.Name == region));

                // Every entity set of the model reads its table or view.
                foreach (var set in typeof(StoragePlatformEntities).GetProperties().Where(p => p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(DbSet<>)))
                {
                    // Enumerating a set runs its query, so a set whose mapping does not match its
                    // table or view throws here; the rows themselves are not inspected.
                    foreach (var row in (IEnumerable)set.GetValue(db))
                    {
                    }
                }
            }
        }

        [Fact]
        public async Task AGroupAnAccountAPoolAndAConsoleUserAreWrittenAndReadBackThroughIDbAccess()
        {
            FirstStart();
            var name = Guid.NewGuid().ToString("N");
            // The ids are kept so the second scope can look the rows up.
            int poolId, groupId, accountId, userId;
            using (var container = BuildContainer())
            {
                using (var scope = container.CreateScope())
                {
                    var db = scope.ServiceProvider.GetRequiredService<IDbAccess>();
                    var pool = db.StoragePool.Add(new Models.StoragePools { Name = "pool " + name, SpaceManagementType = 1, Threshold = 80 });
                    // The pool is saved first so its Id is set before the group refers to it; the
                    // group is saved before the account and user for the same reason.
                    await db.SaveChangesAsync();
                    var group = db.BackupGroup.Add(new BackupGroups { Name = "group " + name, GroupType = (int)GroupType.Group, GroupGuid = Guid.NewGuid(), CreatedOn = DateTime.UtcNow, StoragePoolId = pool.Id });
                    await db.SaveChangesAsync();
                    var account = db.BackupAccount.Add(new BackupAccounts { Guid = name, AccountName = "account " + name, BackupGroupId = group.Id, CreatedOn = DateTime.UtcNow });
                    var user = db.AccessUser.Add(new AccessUsers { Name = "user " + name, AdminBackupGroupId = group.Id, UserGuid = Guid.NewGuid(), CreatedOn = DateTime.UtcNow });
                    // The join row goes through the entity context of the same scope; the check of
                    // GetStoragePoolsForCollection below expects it to be written by db's next
                    // save.
                    scope.ServiceProvider.GetRequiredService<StoragePlatformEntities>().BackupGroupStoragePools.Add(new BackupGroupStoragePools { BackupGroupId = group.Id, StoragePoolId = pool.Id });
                    await db.SaveChangesAsync();
                    poolId = pool.Id; groupId = group.Id; accountId = account.Id; userId = user.Id;
                }

                // A second scope reads back what the first one wrote.
                using (var scope = container.CreateScope())
                {
                    var db = scope.ServiceProvider.GetRequiredService<IDbAccess>();
                    Assert.Equal("pool " + name, (await db.StoragePool.SingleOrDefaultAsync(poolId)).Name);
                    Assert.Equal(accountId, (await db.BackupAccount.SingleOrDefaultAsync(a => a.Guid == name)).Id);
                    Assert.Equal(userId, (await db.AccessUser.SingleOrDefaultAsync(u => u.Name == "user " + name)).Id);
                    // The group is loaded with its accounts, here exactly the one written above.
                    Assert.Equal(accountId, (await db.BackupGroup.GetGroupAsync(groupId)).BackupAccount.Single().Id);
                    Assert.Equal(poolId, db.StoragePool.GetStoragePoolsForCollection(groupId).Single().Id);

                    // The views join the rows.
                    var context = scope.ServiceProvider.GetRequiredService<StoragePlatformEntities>();
                    // The views give names joined in from related rows: the account's group name,
                    // the group of the admin user, the group's pool name.
                    Assert.Equal("group " + name, context.BackupAccountInfo.Single(a => a.Guid == name).BackupGroup);
                    Assert.Equal(groupId, context.BackupGroupByAdminUser.Single(g => g.AccessUser == "user " + name).Id);
                    Assert.Equal("pool " + name, context.BackupGroupInfo.Single(g => g.Id == groupId).StoragePool);
                }
            }
        }

        [Fact]
        public void TheGroupTreeQueryReturnsTheGroupAndItsChildren()
        {
            FirstStart();
            using (var container = BuildContainer())
            using (var scope = container.CreateScope())
            {
                var db = scope.ServiceProvider.GetRequiredService<StoragePlatformEntities>();
                // Each group is saved at once so its Id is set before it is used as the parent of
                // the next.
                BackupGroups Add(string name, int? parentId)
                {
                    var g = db.BackupGroup.Add(new BackupGroups { Name = name, GroupType = (int)GroupType.Group, ParentId = parentId, GroupGuid = Guid.NewGuid(), CreatedOn = DateTime.UtcNow });
                    db.SaveChanges();
                    return g;
                }

                var top = Add("top", scope.ServiceProvider.GetRequiredService<ILegacyMapper>().RootGroupId);
                var child = Add("child", top.Id);
                var grandChild = Add("grandchild", child.Id);
                // "other" has the same parent as top, so it must not appear in top's subtree.
                Add("other", top.ParentId);

                // The function returns the group itself and all its descendants; the ids are
                // sorted because their order is not fixed.
                Assert.Equal(new[] { top.Id, child.Id, grandChild.Id }, db.GetChildGroupsFunc(top.Id).Select(g => g.Id).OrderBy(id => id).ToArray());

                // The query composes with the entity sets, as the callers use it.
                var names = (from g in db.BackupGroup
                             join c in db.GetChildGroupsFunc(child.Id) on g.Id equals c.Id
                             select g.Name).OrderBy(n => n).ToList();
                Assert.Equal(new[] { "child", "grandchild" }, names);
                // The path joins the names from the root down with "/": root, top, child,
                // grandchild.
                Assert.Equal(ASGlobals.ROOT_GROUP_NAME + "/top/child/grandchild", db.BackupGroupPath.Single(p => p.Id == grandChild.Id).GroupPath);
            }
        }

        [Fact]
        public void ASManagerStartsAndItsTimerRunsTheHousekeepingTick()
        {
            FirstStart();
            // A fresh temporary settings folder receives the admin password set below, apart from
            // other runs.
            SettingsManager.SettingsFolder = Path.Combine(Path.GetTempPath(), "sp-as-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(SettingsManager.SettingsFolder);
            // AllowProtectedSet is opened only around setting AdminPass and closed again right
            // after.
            ASGlobals.Settings.AllowProtectedSet = true;
            ASGlobals.Settings.AdminPass = "admin password";
            ASGlobals.Settings.AllowProtectedSet = false;

            using (var container = BuildContainer())
            using (var scope = container.CreateScope())
            {
                // As AccountServerService.InitServerManager: the connection string first, then the manager.
                scope.ServiceProvider.GetRequiredService<IDBManager>().SetEntitiesConnectionString();
                var manager = scope.ServiceProvider.GetRequiredService<ASManager>();
                // Start returns StartupError.OK on success.
                Assert.Equal(StartupError.OK, manager.Start());
                try
                {
                    var clock = Stopwatch.StartNew();
                    // Waits up to 10 seconds, polling every 100 ms, for the queue work started by
                    // Start to finish.
                    while ((SPTaskManager.NewTasksQueued || SPTaskManager.TaskQueueBusy) && clock.Elapsed < TimeSpan.FromSeconds(10))
                    {
                        Thread.Sleep(100);
                    }
                    Assert.False(SPTaskManager.NewTasksQueued);

                    // A file in the queue is found by the housekeeping tick; the run of the queue that follows drops
                    // it, as it names no task.
                    var probe = Path.Combine(ASGlobals.Settings.TaskQueuePath, "probe.NoSuchTask");
                    // An empty file whose extension names no task.
                    File.WriteAllText(probe, string.Empty);
                    clock.Restart();
                    // Polls every 200 ms for up to 30 seconds for the housekeeping tick and the
                    // queue run to remove the file.
                    while (File.Exists(probe) && clock.Elapsed < TimeSpan.FromSeconds(30))
                    {
                        Thread.Sleep(200);
                    }
                    Assert.False(File.Exists(probe));
                }
                finally
                {
                    // Stop runs in finally so the manager's timer ends even when an assertion
                    // fails.
                    manager.Stop();
                }
            }
        }
    }
}
