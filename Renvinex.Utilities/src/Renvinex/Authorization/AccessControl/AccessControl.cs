using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;

namespace Renvinex.Authorization.AccessControl
{
    /// <summary>Decides whether the caller of the current request holds a right.</summary>
    public interface IRightBasedAccessControlService
    {
        /// <param name="right">The right the action asks for, e.g. "group.UpdateSettings".</param>
        /// <param name="actionArguments">The action's arguments, for rights that depend on them (e.g. a group id).</param>
        bool HasRequiredRight(string right, ReadOnlyDictionary<string, object> actionArguments);
    }

    /// <summary>The right that an action (or every action of a controller) asks of its caller.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
    public class RightBasedAccessControlAttribute : Attribute
    {
        public string Right { get; set; }

        /// <summary>
        /// Pairs of name and value added to the action's arguments for this right's check; a value in braces,
        /// e.g. "{company.NewCompanyGroupId}", is read from the named action argument and its properties.
        /// </summary>
        public string[] ExtraActionArguments { get; set; }
    }

    /// <summary>How the role check and the right check combine.</summary>
    public enum AccessControlPolicy
    {
        /// <summary>Either check lets the caller in.</summary>
        RoleOrRight
    }

    /// <summary>The checks that access control makes (see <c>AddAccessControl</c>).</summary>
    public class AccessControlOptions
    {
        public AccessControlPolicy Policy { get; set; }

        internal bool RoleBased { get; private set; }

        internal Type RightServiceType { get; private set; }

        /// <summary>The caller passes the role check when it is in a role that the action's or controller's [Authorize(Roles)] names.</summary>
        public void UseDefaultRoleBasedAccessControl()
        {
            RoleBased = true;
        }

        /// <summary>The right check asks the service of this type, taken from the request's services.</summary>
        public void UseRightBasedAccessControl<TService>()
            where TService : IRightBasedAccessControlService
        {
            RightServiceType = typeof(TService);
        }
    }

    /// <summary>
    /// Runs before each action that asks for a right (<see cref="RightBasedAccessControlAttribute"/>):
    /// a caller that passes neither the role check nor the right check is refused (403).
    /// </summary>
    public class AccessControlFilter : IAsyncActionFilter
    {
        private readonly AccessControlOptions options;

        public AccessControlFilter(AccessControlOptions options)
        {
            this.options = options;
        }

        public Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            var rights = context.ActionDescriptor.EndpointMetadata.OfType<RightBasedAccessControlAttribute>().ToList();
            if (rights.Count == 0 || RoleAllows(context) || RightAllows(context, rights))
            {
                return next();
            }
            context.Result = new ForbidResult();
            return Task.CompletedTask;
        }

        private bool RoleAllows(ActionExecutingContext context)
        {
            if (!options.RoleBased)
            {
                return false;
            }
            var roles = context.ActionDescriptor.EndpointMetadata.OfType<IAuthorizeData>()
                .Where(a => !string.IsNullOrWhiteSpace(a.Roles))
                .SelectMany(a => a.Roles.Split(','))
                .Select(role => role.Trim());
            return roles.Any(role => context.HttpContext.User.IsInRole(role));
        }

        private bool RightAllows(ActionExecutingContext context, System.Collections.Generic.List<RightBasedAccessControlAttribute> rights)
        {
            if (options.RightServiceType == null)
            {
                return false;
            }
            var service = (IRightBasedAccessControlService)context.HttpContext.RequestServices.GetRequiredService(options.RightServiceType);
            return rights.All(right => service.HasRequiredRight(right.Right, ArgumentsFor(right, context.ActionArguments)));
        }

        private static ReadOnlyDictionary<string, object> ArgumentsFor(RightBasedAccessControlAttribute right, System.Collections.Generic.IDictionary<string, object> actionArguments)
        {
            var arguments = new System.Collections.Generic.Dictionary<string, object>(actionArguments);
            var extra = right.ExtraActionArguments ?? new string[0];
            for (int i = 0; i + 1 < extra.Length; i += 2)
            {
                arguments[extra[i]] = ResolveValue(extra[i + 1], actionArguments);
            }
            return new ReadOnlyDictionary<string, object>(arguments);
        }

        private static object ResolveValue(string value, System.Collections.Generic.IDictionary<string, object> actionArguments)
        {
            if (value == null || !value.StartsWith("{") || !value.EndsWith("}"))
            {
                return value;
            }
            var path = value.Substring(1, value.Length - 2).Split('.');
            actionArguments.TryGetValue(path[0], out object current);
            foreach (var name in path.Skip(1))
            {
                current = current?.GetType().GetProperty(name)?.GetValue(current);
            }
            return current;
        }
    }
}
