/*
 * Tests account creation through the services that AddAccountServerServices registers, resolved
 * from one scope of DatabaseTestBase's container. It seeds a storage server, a collection pointing
 * at that server, a keyed group under the collection, and a plugin feature. It then calls
 * CreateAccount three times with the same request shape: with a wrong group key, with the right
 * key, and with the right key again. The created account's guid, plugin licence, storage server
 * and stored key are checked between the second and third calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Garmevan.StoragePlatform.AccountServer.DataAccess;
using Garmevan.StoragePlatform.AccountServer.DataAccess.Enums;
using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.BackupClient;

using Garmevan.StoragePlatform.AccountServerProtocol;

using Microsoft.Extensions.DependencyInjection;

using Renvinex.Utilities.Strings;

using Xunit;

namespace Garmevan.StoragePlatform.AccountServer.Tests
{
    /// <summary>
    /// Account creation for a client request, through the registrations of AddAccountServerServices (AccountServerProtocol): the group
    /// key admits it, the account lands on the group's storage server, takes a licence of its plugin, and its account
    /// key unlocks the stored key.
    /// </summary>
    public class ClientRequestHelperTests : DatabaseTestBase
    {
        [Fact]
        public void AnAccountIsCreatedOnceWithTheGroupKeyOnTheGroupsServer()
        {
            // Container runs FirstStart before building, so the test database exists and the
            // connection strings are set before anything is resolved from the scope.
            using (var provider = Container())
            using (var scope = provider.CreateScope())
            {
                var db = scope.ServiceProvider.GetRequiredService<StoragePlatformEntities>();
                // Each SaveChanges comes before the next Add because the next row needs the Id the
                // database assigns: the collection takes server.Id and the group takes
                // collection.Id.
                var server = db.BackupServer.Add(new BackupServers { ServerName = "ss1", ServerGuid = Guid.NewGuid().ToString(), IP = "127.0.0.1", Port = 1, ServerTypeId = 1, CreatedOn = DateTime.UtcNow });
                db.SaveChanges();
                var collection = db.BackupGroup.Add(new BackupGroups { Name = "accounts", GroupType = (int)GroupType.Collection, BackupServerId = server.Id, GroupGuid = Guid.NewGuid(), CreatedOn = DateTime.UtcNow });
                db.SaveChanges();
                db.BackupGroup.Add(new BackupGroups { Name = "clients", GroupKey = "groupkey", GroupType = (int)GroupType.Group, ParentId = collection.Id, GroupGuid = Guid.NewGuid(), CreatedOn = DateTime.UtcNow });
                db.SaveChanges();
                // LicenceNr 3 pairs with the request's ClientPlugin Nr = 3, and the licence
                // assertion below looks for this feature's Id.
                var ese = db.Plugin.Add(new Features { Description = "Enterprise", ShortName = "ESE", LicenceNr = 3, IsPlugin = true });
                db.SaveChanges();
                // Cleared only after every seed row is saved, so anything the mapper caches is
                // read again with the new groups in place.
                LegacyMapper.Instance.ClearCache();

                var helper = scope.ServiceProvider.GetRequiredService<IClientRequestHelper>();
                // A factory, so each call gets a fresh request that differs only in its group key.
                Func<string, ClientRequest> request = groupKey => new ClientRequest { GroupName = "clients", GroupKey = groupKey, AccountName = "laptop", Password = "secret", UserKey = "accountkey".ToUtf8(), Generation = 3, Plugins = new List<ClientPlugin> { new ClientPlugin { Nr = 3 } } };

                // The wrong key is tried first, so it is refused while no account named "laptop"
                // exists yet.
                Assert.Equal(SPResponseCode.IncorrectGroupKeySupplied, helper.CreateAccount(request("wrong")).code);

                // Kept in a variable because its AccountGuid is read after the call, both for the
                // result check and for GetAccountInfo.
                var created = request("groupkey");
                var result = helper.CreateAccount(created);
                Assert.Equal(SPResponseCode.OK, result.code);
                Assert.Equal(created.AccountGuid, result.account.Guid);
                // It takes a licence of its plugin.
                Assert.Equal(1, db.BackupAccountPlugin.Count(p => p.BackupAccountId == result.account.Id && p.PluginId == ese.Id));

                // The group has no server of its own: the account is on its collection's.
                var info = scope.ServiceProvider.GetRequiredService<IBackupAccountHelper>().GetAccountInfo(created.AccountGuid);
                Assert.Equal(server.ServerGuid, info.StorageServerGuid);
                // The stored fixed key is checked against the account guid: the key sent at
                // creation passes and any other key fails.
                Assert.True(SPUtils.CheckUserKey(info.FixedKey, info.Guid, "accountkey".ToUtf8()));
                Assert.False(SPUtils.CheckUserKey(info.FixedKey, info.Guid, "otherkey".ToUtf8()));

                // A third request with the same name in the same group is refused rather than
                // creating a second account.
                Assert.Equal(SPResponseCode.AccountAlreadyExists, helper.CreateAccount(request("groupkey")).code);
                // One row means neither the refused nor the duplicate request left an account
                // behind.
                Assert.Equal(1, db.BackupAccount.Count(a => a.AccountName == "laptop"));
            }
        }
    }
}
