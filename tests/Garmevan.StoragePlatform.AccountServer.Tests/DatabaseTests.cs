/*
 * Two tests run against the database that FirstStart created. The first covers whether a
 * collection is open for signup, which depends on its MaxUsers and its plugin allocations. It
 * creates the rows through both the raw context and the IDbAccess built over it, then changes one
 * value at a time and checks again. The second covers IsDatabaseNewerThanSP: it inserts a
 * migration history row with plain SQL and removes it in a finally block.
 */
using System;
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
    /// Rules of the account server's database on MariaDB (App.config; scripts/mariadb.sh starts the server): signup
    /// collections and the migration a database was brought to. Its jobs are tested through the program's container
    /// (AccountServerContainerTests).
    /// </summary>
    public class DatabaseTests : DatabaseTestBase
    {
        [Fact]
        public async Task OnlyACollectionWithoutLimitsIsOpenForSignup()
        {
            FirstStart();
            using (var context = new StoragePlatformEntities())
            {
                IDbAccess db = new DbAccess(context);
                // The short name carries eight characters of a new guid, so each run adds a
                // feature under a name not used before.
                var plugin = context.Plugin.Add(new Features { Description = "feature", ShortName = "F" + Guid.NewGuid().ToString("N").Substring(0, 8) });
                // MaxUsers -1 here and Allocated -1 below are the settings that leave the
                // collection open; later steps make each finite in turn.
                var collection = db.BackupGroup.Add(new BackupGroups { Name = "collection", GroupType = (int)GroupType.Collection, MaxUsers = -1, GroupGuid = Guid.NewGuid(), CreatedOn = DateTime.UtcNow });
                await db.SaveChangesAsync();
                // Added only after the save above, because it needs collection.Id.
                var allocation = context.BackupGroupPlugin.Add(new BackupGroupPlugins { BackupGroupId = collection.Id, PluginId = plugin.Id, Allocated = -1 });
                await db.SaveChangesAsync();
                Assert.True(await db.BackupGroup.DoesCollectionHaveUnlimitedLicencesForSignup(collection.Id));

                // A new collection copies the parent's limits and allocations.
                var child = await db.BackupGroup.CreateCollectionNewFromParentAsync("child", collection);
                // Copying is a separate call after creation, and the child's unlimited check on
                // the next line depends on it.
                await db.BackupGroup.CopyFeaturesAndLicencesFromParentAsync(child.Id);
                Assert.True(await db.BackupGroup.DoesCollectionHaveUnlimitedLicencesForSignup(child.Id));
                // The name check is made under the parent collection's Id, not the child's.
                Assert.True(await db.BackupGroup.DoesGroupWithNameExistAsync(collection.Id, "child"));

                // A single allocation of 10 on the tracked entity is enough to close signup once
                // it is saved.
                allocation.Allocated = 10;
                await db.SaveChangesAsync();
                Assert.False(await db.BackupGroup.DoesCollectionHaveUnlimitedLicencesForSignup(collection.Id));

                // The allocation goes back to -1, so only the user limit of 5 differs from the
                // open case, and that alone closes signup.
                collection.MaxUsers = 5;
                allocation.Allocated = -1;
                await db.SaveChangesAsync();
                Assert.False(await db.BackupGroup.DoesCollectionHaveUnlimitedLicencesForSignup(collection.Id));
            }
        }

        [Fact]
        public void OnlyADatabaseOfALaterMigrationIsNewerThanTheStoragePlatform()
        {
            FirstStart();
            // The database was just created by FirstStart, so its migrations are the program's
            // own.
            Assert.False(DBManager.IsDatabaseNewerThanSP(DBManager.ConnectionString));

            // A newer Storage Platform has brought the database to a later migration.
            const string later = "999999999999999_Later";
            using (var connection = new MySqlConnection(DBManager.ConnectionString))
            {
                connection.Open();
                var insert = new MySqlCommand("INSERT INTO `__MigrationHistory` (MigrationId, ContextKey, ProductVersion) VALUES (@id, 'test', '6.4.4')", connection);
                insert.Parameters.AddWithValue("@id", later);
                insert.ExecuteNonQuery();
                // The finally block removes the row even when the assertion fails; FirstStart
                // drops the database only once per run, so a leftover row would make later tests
                // see a newer database.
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
