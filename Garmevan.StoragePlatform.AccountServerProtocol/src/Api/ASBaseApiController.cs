/*
 * Base for API controllers over account server metadata. It adds a helper that builds a JSON
 * bearer-token body from a session and an email address.
 */
#region Using directives
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http.Formatting;
using Garmevan.StoragePlatform.AccountServer;
using Garmevan.StoragePlatform.Common.Api;
using Garmevan.StoragePlatform.Common.Web;
#endregion

namespace Garmevan.StoragePlatform.AccountServerProtocol.Api
{
    using System.Net.Http;

    /// <summary>
    /// Abstract class for API controllers with calls targeted at the AccountServer metadata
    /// </summary>
    public abstract class ASBaseApiController : BaseApiController
    {
        /// <summary>
        /// access_token is the session id. expires_in is the whole seconds left until
        /// session.Expire, measured from UtcNow and cut short by the int cast: 90.7 seconds left
        /// gives "90", and a session already past Expire gives a negative value.
        /// </summary>
        protected static HttpContent GetTokenResponseContent(SPHttpSession session, string email)
        {
            var data = new Dictionary<string, string> {
                { "access_token", session.Id.ToString() },
                { "token_type", "bearer" },
                { "expires_in", ((int)session.Expire.Subtract(DateTime.UtcNow).TotalSeconds).ToString(CultureInfo.InvariantCulture) },
                { "email", email }
                 };

            return new ObjectContent<Dictionary<string, string>>(data, new JsonMediaTypeFormatter());
        }
    }
}
