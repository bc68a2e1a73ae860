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
    /// <summary>
    /// A data erasure request as api/data/erasures keeps it: its file ranges name the accounts and groups it touches, a
    /// user limited to some accounts sees only the requests on them, and no erasure task goes out for an account whose
    /// key is not at hand.
    /// </summary>
    public class DataErasureTests : DatabaseTestBase
    {
        [Fact]
        public void ARequestNamesItsAccountsAndGroupsAndNeedsTheirKeys()
        {
            using (var provider = Container())
            using (var scope = provider.CreateScope())
            {
                int groupId;
                using (var db = new StoragePlatformEntities())
                {
                    var group = db.BackupGroup.Add(new BackupGroups { Name = "erasures", GroupType = (int)GroupType.Group, GroupGuid = Guid.NewGuid(), CreatedOn = DateTime.UtcNow });
                    db.SaveChanges();
                    groupId = group.Id;
                }

                var account = new BackupAccount { Guid = Guid.NewGuid().ToString(), AccountName = "server", BackupGroupId = groupId };
                account.Save();

                var dataAccess = scope.ServiceProvider.GetRequiredService<IDataErasureDataAccess>();
                var erasure = new DataErasure { CreatedBy = "admin", CreatedOn = DateTime.UtcNow, Reason = "request" };
                dataAccess.SaveDataErasure(erasure);
                Assert.False(erasure.IsDirty);
                var backup = new DateTime(2026, 1, 2, 3, 4, 5);
                dataAccess.AddErasureFile(new DataErasureFile(erasure.ErasureGuid, Guid.Parse(account.Guid), backup, Guid.NewGuid(), 10, 2), "admin");
                dataAccess.AddErasureFile(new DataErasureFile(erasure.ErasureGuid, Guid.Parse(account.Guid), backup, Guid.NewGuid(), 20, 1), "admin");

                var stored = dataAccess.GetDataErasure(erasure.ErasureGuid);
                Assert.False(stored.IsNew);
                Assert.Equal("request", stored.Reason);
                Assert.Equal(new[] { account.Guid }, dataAccess.GetAccountGuidsForErasure(erasure.ErasureGuid));
                Assert.Equal(2, dataAccess.GetErasureFiles(erasure.ErasureGuid, account.Guid).Count());
                Assert.Equal("erasures", dataAccess.GetGroupsForAccountsInErasure(erasure.ErasureGuid, null).Single().Name);

                Assert.Contains(dataAccess.GetAllDataErasures("someone", new[] { account.Guid }.ToList()), e => e.ErasureGuid == erasure.ErasureGuid);
                Assert.DoesNotContain(dataAccess.GetAllDataErasures("someone", new[] { Guid.NewGuid().ToString() }.ToList()), e => e.ErasureGuid == erasure.ErasureGuid);

                // The account is on no storage server and its key was never given: nothing is queued.
                Assert.Throws<InvalidOperationException>(() => scope.ServiceProvider.GetRequiredService<IDataErasureHelp>().CreateErasureTasksWithinTransaction(erasure.ErasureGuid, new[] { account.Guid }));
            }
        }
    }
}
