using Microsoft.AspNetCore.Http;

namespace Garmevan.StoragePlatform.Common.Extensions
{
    public static class HttpContextExtensions
    {
        /// <summary>
        /// Gets the <see cref="CallContext"/>.
        /// </summary>
        /// <returns>Returns the call context or null.</returns>
        public static CallContext GetCallContext(this HttpContext httpContext)
        {
            // A null context, a missing key, or an item of another type all give null instead of
            // throwing.
            if (httpContext != null && httpContext.Items.TryGetValue(SPCommsManager.SPRequestContextKey, out var callContext))
            {
                return callContext as CallContext;
            }

            return null;
        }
    }
}
