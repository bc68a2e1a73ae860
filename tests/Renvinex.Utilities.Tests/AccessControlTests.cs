/*
 * Runs the access control filter on its own, outside a server, against hand-built action contexts.
 * Each context carries a role claim, action arguments, and endpoint metadata holding an
 * AuthorizeAttribute for the roles admin and groupadmin plus a right attribute. The first test
 * checks that with RoleOrRight either the role or the right admits a caller; the second maps an
 * argument from a value in the body with ExtraActionArguments. Runs reports whether the next
 * delegate ran.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Renvinex.Authorization.AccessControl;
using Renvinex.Extensions.DependencyInjection;
using Xunit;

namespace Renvinex.Utilities.Tests
{
    public class AccessControlTests
    {
        /// <summary>
        /// Grants only "group.GetUsers", and only when the groupId argument is 7; object Equals
        /// compares the boxed int by value.
        /// </summary>
        private sealed class GroupRights : IRightBasedAccessControlService
        {
            public bool HasRequiredRight(string right, ReadOnlyDictionary<string, object> actionArguments)
            {
                return right == "group.GetUsers" && Equals(actionArguments["groupId"], 7);
            }
        }

        [Fact]
        public async Task AnActionAskingARightLetsInTheRoleOrTheRightAndRefusesTheRest()
        {
            // As the account server configures it: either the role or the right lets a caller in.
            var services = new ServiceCollection();
            // Registered as scoped, so the filter takes it from the request's service scope.
            services.AddScoped<GroupRights>();
            services.AddAccessControl(options =>
            {
                options.Policy = AccessControlPolicy.RoleOrRight;
                options.UseDefaultRoleBasedAccessControl();
                options.UseRightBasedAccessControl<GroupRights>();
            });
            var provider = services.BuildServiceProvider();
            var filter = provider.GetRequiredService<AccessControlFilter>();

            // admin is one of the Authorize roles, so groupId 1 does not matter; user with 7 holds
            // the right; user with 1 has neither.
            Assert.True(await Runs(filter, provider, "admin", groupId: 1));    // in the role
            Assert.True(await Runs(filter, provider, "user", groupId: 7));     // holds the right
            Assert.False(await Runs(filter, provider, "user", groupId: 1));    // neither
        }

        private sealed class Company
        {
            public int NewCompanyGroupId { get; set; }
        }

        [Fact]
        public async Task ExtraActionArgumentsCheckTheRightForAValueOfTheBody()
        {
            var services = new ServiceCollection();
            services.AddScoped<GroupRights>();
            // Only the right-based check is set up, under the default policy.
            services.AddAccessControl(options => options.UseRightBasedAccessControl<GroupRights>());
            var provider = services.BuildServiceProvider();
            var filter = provider.GetRequiredService<AccessControlFilter>();
            // Pairs the argument name groupId with the value at company.NewCompanyGroupId, so
            // HasRequiredRight sees a groupId of 7 or 1 taken from the Company object.
            var right = new RightBasedAccessControlAttribute { Right = "group.GetUsers", ExtraActionArguments = new[] { "groupId", "{company.NewCompanyGroupId}" } };

            // groupId is 0 and unused here, because the arguments hold only company.
            Assert.True(await Runs(filter, provider, "user", 0, right, new Company { NewCompanyGroupId = 7 }));
            Assert.False(await Runs(filter, provider, "user", 0, right, new Company { NewCompanyGroupId = 1 }));
        }

        private static async Task<bool> Runs(AccessControlFilter filter, ServiceProvider provider, string role, int groupId,
            RightBasedAccessControlAttribute right = null, Company company = null)
        {
            // A new scope per call gives each run its own scoped GroupRights.
            var http = new DefaultHttpContext
            {
                RequestServices = provider.CreateScope().ServiceProvider,
                User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.Role, role) }, "test"))
            };
            // A right attribute passed in by the caller replaces the default one.
            var descriptor = new ActionDescriptor
            {
                EndpointMetadata = new List<object>
                {
                    new AuthorizeAttribute { Roles = "admin,groupadmin" },
                    right ?? new RightBasedAccessControlAttribute { Right = "group.GetUsers" }
                }
            };
            // The arguments hold either groupId or only company, as the second test needs.
            var context = new ActionExecutingContext(new ActionContext(http, new RouteData(), descriptor), new List<IFilterMetadata>(),
                company == null ? new Dictionary<string, object> { { "groupId", groupId } } : new Dictionary<string, object> { { "company", company } },
                controller: null);
            bool ran = false;
            // The next delegate only records that the action would run.
            await filter.OnActionExecutionAsync(context, () =>
            {
                ran = true;
                return Task.FromResult<ActionExecutedContext>(null);
            });
            // Each outcome must be consistent: either the action ran and no result was set, or it
            // was refused with a ForbidResult and did not run.
            Assert.Equal(ran, context.Result == null);
            Assert.True(ran || context.Result is ForbidResult);
            return ran;
        }
    }
}
