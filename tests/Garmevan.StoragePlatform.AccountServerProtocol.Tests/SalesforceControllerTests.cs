using System;

using Garmevan.StoragePlatform.AccountServer.DataAccess.Enums;
using Garmevan.StoragePlatform.AccountServer.DataTransferObjects;
using Garmevan.StoragePlatform.AccountServer.Enums;
using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.AccountServer.Models.DbAccess;
using Garmevan.StoragePlatform.AccountServer.Tests;
using Garmevan.StoragePlatform.AccountServerProtocol.Api.Salesforce;
using Garmevan.StoragePlatform.Common;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

using Xunit;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Tests
{
    /// <summary>
    /// The Salesforce API writes and reads its environments through SubSonic records (stubs/SubSonic) on the account
    /// server's database (MariaDB, App.config).
    /// </summary>
    public class SalesforceControllerTests : DatabaseTestBase
    {
        [Fact]
        public void AnEnvironmentIsSavedAndReadBackThroughTheController()
        {
            FirstStart();

            // The registrations ASCommsManagerServicesExtensions makes for the controller's IDbAccess.
            var services = new ServiceCollection();
            services.AddScoped<StoragePlatformEntities>();
            services.AddScoped<IDbAccess, DbAccess>();
            using (var provider = services.BuildServiceProvider())
            using (var scope = provider.CreateScope())
            {
                var db = scope.ServiceProvider.GetRequiredService<StoragePlatformEntities>();
                var group = db.BackupGroup.Add(new BackupGroups { Name = "group " + Guid.NewGuid().ToString("N"), GroupType = (int)GroupType.Group, GroupGuid = Guid.NewGuid(), CreatedOn = DateTime.UtcNow });
                db.SaveChanges();

                // An administrator's request, as SPCommsManager hands its call context on to the controllers.
                var httpContext = new DefaultHttpContext();
                httpContext.Request.Method = "POST";
                httpContext.Request.Scheme = "http";
                httpContext.Request.Host = new HostString("localhost");
                httpContext.Items[SPCommsManager.SPRequestContextKey] = new CallContext { Admin = true, UserName = "admin" };
                var controller = ActivatorUtilities.CreateInstance<SalesforceController>(scope.ServiceProvider);
                controller.ControllerContext = new ControllerContext { HttpContext = httpContext };

                var organization = "org " + Guid.NewGuid().ToString("N");
                var created = Assert.IsType<CreatedResult>(controller.CreateEnvironment(new dtoSalesforceEnvironmentCreate { BackupGroupId = group.Id, OrganizationId = organization, EnvironmentType = SalesforceEnvironmentType.Sandbox }));
                var id = Assert.IsType<int>(created.Value);
                Assert.True(id > 0);
                Assert.Equal("https://localhost/api/salesforce/Environments/" + id, created.Location);

                var environment = Assert.IsType<dtoSalesforceEnvironmentGet>(Assert.IsType<OkObjectResult>(controller.GetEnvironment(id)).Value);
                Assert.Equal(id, environment.Id);
                Assert.Equal(organization, environment.OrganizationId);
                Assert.Equal(SalesforceEnvironmentType.Sandbox, environment.EnvironmentType);
                Assert.False(environment.Deleted);

                Assert.IsType<NotFoundResult>(controller.GetEnvironment(id + 1000));
            }
        }
    }
}
