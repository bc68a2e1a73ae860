/*
 * Exposes the whole TracePerformance table as the Performance OData set. It requires both the
 * admin role and the Admin flag on the CallContext stored in HttpContext.Items. Any caller lacking
 * either gets 403.
 */
#region

using System.Linq;
using System.Net;
using System.Web.Http;
using Garmevan.StoragePlatform.AccountServer;
using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.Common;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Routing;
using Microsoft.AspNetCore.Authorization;

#endregion

namespace Garmevan.StoragePlatform.AccountServerProtocol.Api.OData
{
    [Authorize(Roles = "admin")]
    public class ODataPerformanceController : ODataController
    {
        /*******************************************************************************/

        #region OData Implementation

        private StoragePlatformEntities db = new StoragePlatformEntities();

        /*******************************************************************************/

        [ODataRoute("Performance")]
        public IQueryable<TracePerformance> Get()
        {
            if (HttpContext.Items.TryGetValue(SPCommsManager.SPRequestContextKey, out var value)
                && value is CallContext context)
            {
                if (context.Admin)
                {
                    // No filter is applied here, so every row is reachable through the query the
                    // client composes.
                    return from r in db.TracePerformance select r;
                }
            }

            throw new HttpResponseException(HttpStatusCode.Forbidden);
        }

        #endregion
    }
}
