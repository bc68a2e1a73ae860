using System;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Renvinex.Authorization.AccessControl;

namespace Renvinex.Extensions.DependencyInjection
{
    public static class AccessControlServiceCollectionExtensions
    {
        /// <summary>
        /// Adds access control to MVC: the options that configure sets, and the filter that checks
        /// each action asking for a right.
        /// </summary>
        public static IServiceCollection AddAccessControl(this IServiceCollection services, Action<AccessControlOptions> configure)
        {
            var options = new AccessControlOptions();
            configure?.Invoke(options);
            services.AddSingleton(options);
            services.AddSingleton<AccessControlFilter>();
            // The access control services read the caller from the current HTTP context.
            services.AddHttpContextAccessor();
            services.Configure<MvcOptions>(mvc => mvc.Filters.AddService<AccessControlFilter>());
            return services;
        }
    }
}
