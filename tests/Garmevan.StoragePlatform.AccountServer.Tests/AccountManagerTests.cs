using System;

using Garmevan.StoragePlatform.AccountServer.DataAccess;
using Garmevan.StoragePlatform.AccountServer.DataAccess.Enums;
using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.AccountServer.Models;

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
            FirstStart();
            var services = new ServiceCollection();
            services.AddSingleton<ILegacyMapper>(s => LegacyMapper.Instance);
            services.AddSingleton<IASDataKeyManager, ASDataKeyManager>();
            services.AddScoped<IBackupAccountHelper, BackupAccountHelper>();
            services.AddScoped<IAccountManager, AccountManager>();
            using (var provider = services.BuildServiceProvider())
            using (var scope = provider.CreateScope())
            {
                int groupId;
                using (var db = new StoragePlatformEntities())
                {
                    var group = db.BackupGroup.Add(new BackupGroups { Name = "passwords", GroupType = (int)GroupType.Group, GroupGuid = Guid.NewGuid(), CreatedOn = DateTime.UtcNow });
                    db.SaveChanges();
                    groupId = group.Id;
                }

                var account = new BackupAccount { Guid = Guid.NewGuid().ToString(), AccountName = "desktop", BackupGroupId = groupId, CreatedOn = DateTime.UtcNow, PasswordHash = AccountManager.HashPassword("first") };
                account.Save();

                var manager = scope.ServiceProvider.GetRequiredService<IAccountManager>();
                Assert.Throws<ApplicationException>(() => manager.ChangePassword(account.Guid, "wrong", "second"));
                Assert.True(manager.IsUserPassword(groupId, "desktop", "first"));

                manager.ChangePassword(account.Guid, "first", "second");
                Assert.False(manager.VerifyPassword(account.Guid, "first"));
                Assert.True(manager.IsUserPassword(groupId, "desktop", "second"));
            }
        }
    }
}
