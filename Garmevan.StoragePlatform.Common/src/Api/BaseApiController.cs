/*
 * Base for API controllers: a logger named after the concrete controller, a call context read once
 * from the request items and cached, helpers that build model-state errors, and a 401 result.
 */
using Garmevan.StoragePlatform.Indexing;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;
using Renvinex.Utilities;

namespace Garmevan.StoragePlatform.Common.Api
{
    public abstract class BaseApiController : global::System.Web.Http.ApiController
    {
        public NLog.ILogger Logger { get; set; }

        protected BaseApiController()
        {
            // Uses the runtime type, so each derived controller logs under its own name.
            Logger = NLog.LogManager.GetLogger(this.GetType().FullName);
            if (Logger.IsTraceEnabled)
            {
                Logger.Trace($"Class lifetime - creating {this.GetType().Name}");
            }
        }

        private CallContext callContext = null;
        /// <summary>
        /// Cleared after the first lookup, so a missing item stays cached as null for this
        /// instance.
        /// </summary>
        private bool getCallContext = true;
        protected CallContext GetCallContext()
        {
            if (getCallContext)
            {
                if (this.Context.Items.TryGetValue(SPCommsManager.SPRequestContextKey, out object context))
                {
                    // as yields null for an item of another type.
                    callContext = context as CallContext;
                }
                getCallContext = false;
            }
            return callContext;
        }

        protected ModelStateDictionary GetModelStateError(string field, string message)
        {
            var modelState = new ModelStateDictionary();
            modelState.AddModelError(field, message);
            return modelState;
        }

        protected void AddModelStateError(ref ModelStateDictionary modelState, string field, string message)
        {
            // Through ref, a dictionary created here reaches the caller, so errors can be
            // collected starting from null.
            if (modelState == null)
            {
                modelState = new ModelStateDictionary();
            }
            modelState.AddModelError(field, message);
        }

        protected IActionResult Unauthorized()
        {
            return new UnauthorizedResult();
        }
    }
}
