/*
 * Creates a collection group and an admin console user whose stored hash is the Base64 of the MD5
 * hash of its password. It then logs in through ASUserAuthentication with the name and password on
 * the request. On success it checks the user id and the groupadmin role. It expects refusal for a
 * wrong password and, with the right password, once the user is disabled.
 */
using System;
using System.IO;

using Garmevan.StoragePlatform.AccountServer.Authenticators;
using Garmevan.StoragePlatform.AccountServer.DataAccess.Enums;
using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Web;

using Renvinex.Utilities.Strings;

using Xunit;

namespace Garmevan.StoragePlatform.AccountServer.Tests
{
    /// <summary>
    /// Console users log in with the password whose hash the user management stores; the user's flags give the roles
    /// that the API's [Authorize] attributes check. Wrong passwords and disabled users are refused.
    /// </summary>
    public class ASUserAuthenticationTests : DatabaseTestBase
    {
        /// <summary>
        /// Stores Authenticate's result in Populated, which the test reads as login success.
        /// </summary>
        private static CallContext Login(StoragePlatformEntities db, string userName, string password)
        {
            var callContext = new CallContext
            {
                Request = new SPHttpRequest { UserName = userName, Password = password },
                Response = new SPHttpResponse(Stream.Null),
            };
            callContext.Populated = new ASUserAuthentication(db).Authenticate(callContext);
            return callContext;
        }

        [Fact]
        public void AConsoleUserLogsInWithItsPasswordAndGetsItsRoles()
        {
            FirstStart();
            using (var db = new StoragePlatformEntities())
            {
                var name = "admin of " + Guid.NewGuid().ToString("N");
                // The collection becomes the user's AdminBackupGroupId below.
                var collection = db.BackupGroup.Add(new BackupGroups { Name = "c", GroupType = (int)GroupType.Collection, GroupGuid = Guid.NewGuid(), CreatedOn = DateTime.UtcNow });
                db.SaveChanges();
                // The stored hash must be made as authentication compares it: ToMD5Hash of the
                // password, then ToBase64.
                var user = db.AccessUser.Add(new AccessUsers { Name = name, Admin = true, AdminBackupGroupId = collection.Id, PasswordHash = "secret password".ToMD5Hash().ToBase64(), UserGuid = Guid.NewGuid(), CreatedOn = DateTime.UtcNow });
                db.SaveChanges();

                var callContext = Login(db, name, "secret password");
                Assert.True(callContext.Populated);
                Assert.Equal(user.Id, callContext.UserId);
                // The user has Admin set and an admin group; the role expected from that is
                // groupadmin.
                Assert.Contains("groupadmin", callContext.Roles);

                Assert.False(Login(db, name, "wrong password").Populated);

                // The same correct password is refused after this, so the refusal comes from the
                // Disabled flag alone.
                user.Disabled = true;
                db.SaveChanges();
                Assert.False(Login(db, name, "secret password").Populated);
            }
        }
    }
}
