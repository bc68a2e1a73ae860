/*
 * Calls TenantUserHelper directly over a DbAccess wrapped around one Entity Framework context,
 * seeding tenants and users with that context and reading results and audit rows back through it.
 * The first test moves an existing user into its tenant and checks the new name, the provider id
 * and an audit action for each changed field. The second checks which tenants an owner or admin
 * may assign.
 */
using System;
using System.Linq;

using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.AccountServer.Models.DbAccess;

using Xunit;

namespace Garmevan.StoragePlatform.AccountServer.Tests
{
    /// <summary>
    /// Tenant users: a user moved into its tenant gets the tenant's login name and the provider id, each change
    /// audited; a tenant user may assign its own tenant and those below it only.
    /// </summary>
    public class TenantUserHelperTests : DatabaseTestBase
    {
        [Fact]
        public async System.Threading.Tasks.Task AUserMovedIntoItsTenantIsRenamedAndAudited()
        {
            FirstStart();
            using (var db = new StoragePlatformEntities())
            {
                // The name is "migrate-" plus eight hex characters, so repeated runs do not reuse
                // a tenant name.
                var tenant = db.Tenants.Add(new Tenants { Name = "migrate-" + Guid.NewGuid().ToString("N").Substring(0, 8) });
                db.SaveChanges();
                var user = db.AccessUser.Add(new AccessUsers { Name = "someone", EmailAddress = "someone@example.org", TenantId = tenant.Id, UserGuid = Guid.NewGuid(), CreatedOn = DateTime.UtcNow });
                db.SaveChanges();

                var helper = new TenantUserHelper(new DbAccess(db));
                // The user is found by address within the tenant and updated in place, so the
                // returned row keeps its Id.
                var migrated = await helper.MigrateUser(tenant.Id, "someone@example.org", "provider-1", "127.0.0.1", null);

                Assert.Equal(user.Id, migrated.Id);
                // The expected name comes from the helper's own formatter, so the test follows
                // whatever form it builds from address and tenant name.
                Assert.Equal(TenantUserHelper.FormatTenantAccessUserName("someone@example.org", tenant.Name), migrated.Name);
                Assert.Equal("provider-1", migrated.ProviderId);
                // Audit rows record the changed field's name as their Action.
                var audits = db.AuditAccessUser.Where(a => a.AccessUserId == user.Id).Select(a => a.Action).ToList();
                Assert.Contains("Name", audits);
                Assert.Contains("ProviderId", audits);

                // No user of that address in the tenant: nothing to move.
                await Assert.ThrowsAsync<System.Collections.Generic.KeyNotFoundException>(() => helper.MigrateUser(tenant.Id, "nobody@example.org", null, "127.0.0.1", null));
            }
        }

        [Fact]
        public void ATenantUserMayAssignItsOwnTenantAndThoseBelowItOnly()
        {
            FirstStart();
            using (var db = new StoragePlatformEntities())
            {
                var parent = db.Tenants.Add(new Tenants { Name = "parent-" + Guid.NewGuid().ToString("N").Substring(0, 8) });
                var other = db.Tenants.Add(new Tenants { Name = "other-" + Guid.NewGuid().ToString("N").Substring(0, 8) });
                db.SaveChanges();
                var child = db.Tenants.Add(new Tenants { Name = "child-" + Guid.NewGuid().ToString("N").Substring(0, 8), ParentId = parent.Id });
                db.SaveChanges();

                var helper = new TenantUserHelper(new DbAccess(db));
                // The same error variable goes by ref to every call; it is checked only after the
                // refused one.
                string error = null;
                // An owner whose own tenant is parent may assign the child below it and parent
                // itself.
                Assert.True(helper.UserCanAssignTenant("owner", parent.Id, child, ref error));
                Assert.True(helper.UserCanAssignTenant("owner", parent.Id, parent, ref error));
                // An admin with no own tenant may assign a tenant unrelated to any other.
                Assert.True(helper.UserCanAssignTenant("admin", null, other, ref error));
                // An owner may not assign a tenant outside its own branch, and the refusal fills
                // error.
                Assert.False(helper.UserCanAssignTenant("owner", parent.Id, other, ref error));
                Assert.NotNull(error);
            }
        }
    }
}
