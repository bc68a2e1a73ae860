using System;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace Garmevan.StoragePlatform.Common.Web
{
    /// <summary>
    /// The Web API way of finding the actions of an ApiController that have no route of their own, on the DefaultApi
    /// route (api/{controller}/{id?}): by the controller and the HTTP verb (an Http* attribute, else the verb the
    /// action's name starts with, else POST), and among actions of one verb the one whose parameters the route and
    /// query give, the most of them; for a signed-in caller unless the action or controller says otherwise. (The Web
    /// API conventions of the compatibility package do not load on this ASP.NET Core.)
    /// </summary>
    public sealed class WebApiActionConvention : IControllerModelConvention
    {
        /// <summary>The name of the conventional route of the ApiController types.</summary>
        public const string RouteName = "DefaultApi";

        /// <summary>The template of that route.</summary>
        public const string RouteTemplate = "api/{controller}/{id?}";

        private static readonly string[] Verbs = { "GET", "POST", "PUT", "DELETE", "PATCH", "HEAD", "OPTIONS" };

        public void Apply(ControllerModel controller)
        {
            if (!typeof(System.Web.Http.ApiController).IsAssignableFrom(controller.ControllerType)
                || controller.Selectors.Any(selector => selector.AttributeRouteModel != null))
            {
                return;
            }

            foreach (ActionModel action in controller.Actions.Where(a => a.Selectors.All(selector => selector.AttributeRouteModel == null)))
            {
                action.RouteValues["action"] = string.Empty;
                // These actions serve signed-in callers only, unless they say otherwise.
                if (!controller.Attributes.Concat(action.Attributes).Any(a => a is IAuthorizeData || a is IAllowAnonymous))
                {
                    action.Filters.Add(new SignedInFilter());
                }

                // As in Web API, a complex parameter without a source of its own is read from the body.
                foreach (ParameterModel parameter in action.Parameters.Where(p => p.BindingInfo?.BindingSource == null && !IsSimple(p.ParameterType)))
                {
                    parameter.BindingInfo = BindingInfo.GetBindingInfo(new object[] { new FromBodyAttribute() });
                }

                foreach (SelectorModel selector in action.Selectors)
                {
                    if (!selector.ActionConstraints.OfType<HttpMethodActionConstraint>().Any())
                    {
                        string verb = Verbs.FirstOrDefault(v => action.ActionName.StartsWith(v, StringComparison.OrdinalIgnoreCase)) ?? "POST";
                        selector.ActionConstraints.Add(new HttpMethodActionConstraint(new[] { verb }));
                    }

                    selector.ActionConstraints.Add(new ParametersConstraint());
                }
            }
        }

        private static bool IsSimple(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(Guid)
                   || type == typeof(DateTime) || type == typeof(DateTimeOffset) || type == typeof(TimeSpan);
        }

        /// <summary>
        /// Answers 401 to a caller that the server has not authenticated (its user is "Anonymous", which the
        /// authentication scheme here cannot tell apart).
        /// </summary>
        private sealed class SignedInFilter : IAuthorizationFilter
        {
            public void OnAuthorization(AuthorizationFilterContext context)
            {
                if (!(context.HttpContext.Items.TryGetValue(SPCommsManager.SPRequestContextKey, out object callContext) && ((CallContext)callContext).Populated))
                {
                    context.Result = new UnauthorizedResult();
                }
            }
        }

        /// <summary>Takes the action whose simple, required parameters the request gives, the most of them.</summary>
        private sealed class ParametersConstraint : IActionConstraint
        {
            public int Order => 0;

            public bool Accept(ActionConstraintContext context)
            {
                int own = Given(context, context.CurrentCandidate.Action);
                return own >= 0 && context.Candidates.All(other => other.Action == context.CurrentCandidate.Action || Given(context, other.Action) <= own);
            }

            /// <summary>How many of the action's simple, required parameters the route and query give; -1 when one is missing.</summary>
            private static int Given(ActionConstraintContext context, ActionDescriptor action)
            {
                int given = 0;
                foreach (ControllerParameterDescriptor parameter in action.Parameters.OfType<ControllerParameterDescriptor>())
                {
                    BindingSource source = parameter.BindingInfo?.BindingSource;
                    if ((source != null && source != BindingSource.Path && source != BindingSource.Query && source != BindingSource.ModelBinding)
                        || !IsSimple(parameter.ParameterType) || parameter.ParameterInfo.IsOptional)
                    {
                        continue;
                    }

                    if (!context.RouteContext.RouteData.Values.ContainsKey(parameter.Name)
                        && !context.RouteContext.HttpContext.Request.Query.ContainsKey(parameter.Name))
                    {
                        return -1;
                    }

                    given++;
                }

                return given;
            }

        }
    }
}
