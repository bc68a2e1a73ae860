/*
 * Exposes the ServerTrace table as an OData set to admins. It requires the Admin flag on the
 * CallContext stored in HttpContext.Items as well as the role attribute. Any other caller gets
 * 403.
 */
using System.Linq;
using System.Net;
using System.Web.Http;
using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.Common;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Routing;
using Microsoft.AspNetCore.Authorization;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Api.OData
{
    [Authorize(Roles = "admin")]
    public class ODataServerTraceController : ODataController
    {
        /*******************************************************************************/

        #region OData Implementation

        private StoragePlatformEntities db = new StoragePlatformEntities();

        /*******************************************************************************/

        [ODataRoute("ServerTrace")]
        public IQueryable<StorageServerTrace> Get()
        {
            if (HttpContext.Items.TryGetValue(SPCommsManager.SPRequestContextKey, out var value)
                && value is CallContext context)
            {
                if (context.Admin)
                {
                    // The whole table is returned unfiltered.
                    return from r in db.ServerTrace select r;
                }
            }

            throw new HttpResponseException(HttpStatusCode.Forbidden);
        }

        #endregion
    }
}
