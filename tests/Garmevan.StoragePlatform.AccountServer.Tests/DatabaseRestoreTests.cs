using System;
using System.IO;
using System.Linq;

using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.AccountServerProtocol;

using Microsoft.Extensions.DependencyInjection;

using Xunit;

namespace Garmevan.StoragePlatform.AccountServer.Tests
{
    /// <summary>The restore empties and rewrites every table, so nothing else runs beside it.</summary>
    [CollectionDefinition("Whole database", DisableParallelization = true)]
    public class WholeDatabaseCollection
    {
    }

    /// <summary>
    /// The account server's database restored from the backup another account server sends (sys/server restore): the
    /// rows come back as they were when the backup was made.
    /// </summary>
    [Collection("Whole database")]
    public class DatabaseRestoreTests : DatabaseTestBase
    {
        [Fact]
        public void ARestoreBringsBackTheRowsOfTheBackup()
        {
            FirstStart();
            var kept = "kept " + Guid.NewGuid().ToString("N");
            var later = "later " + Guid.NewGuid().ToString("N");
            var services = new ServiceCollection();
            services.AddAccountServerServices();
            using (var container = services.BuildServiceProvider())
            using (var backup = new MemoryStream())
            {
                using (var db = new StoragePlatformEntities())
                {
                    db.Region.Add(new Regions { Name = kept });
                    db.SaveChanges();
                }

                DatabaseBackup.Write(DBManager.ConnectionString, backup);
                using (var db = new StoragePlatformEntities())
                {
                    db.Region.Add(new Regions { Name = later });
                    db.Region.Remove(db.Region.Single(r => r.Name == kept));
                    db.SaveChanges();
                }

                backup.Position = 0;
                using (var scope = container.CreateScope())
                {
                    scope.ServiceProvider.GetRequiredService<IASRestoreHelper>().RestoreDbFromAccountServer(backup);
                }

                using (var db = new StoragePlatformEntities())
                {
                    Assert.True(db.Region.Any(r => r.Name == kept));
                    Assert.False(db.Region.Any(r => r.Name == later));
                    Assert.Equal(ASGlobals.ROOT_GROUP_NAME, db.BackupGroup.Single(g => g.ParentId == null && g.GroupType == 0).Name);
                }

                // A backup that is not one is refused, and the database stays as it is.
                Assert.ThrowsAny<Exception>(() => container.CreateScope().ServiceProvider.GetRequiredService<IASRestoreHelper>().RestoreDbFromAccountServer(new MemoryStream(new byte[] { 1, 2, 3 })));
                using (var db = new StoragePlatformEntities())
                {
                    Assert.True(db.Region.Any(r => r.Name == kept));
                }
            }
        }
    }
}
