/*
 * Exposes the MirrorServers OData set to admins. It is built from BackupServer rows whose
 * ServerTypeId is 5 and that are not marked deleted. The Admin flag on the request's CallContext
 * is checked as well as the role attribute, and a missing context or flag gives 403.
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
    public class ODataMirrorServersController : ODataController
    {
        /*******************************************************************************/

        #region OData Implementation

        private StoragePlatformEntities db = new StoragePlatformEntities();

        /*******************************************************************************/

        [ODataRoute("MirrorServers")]
        public IQueryable<BackupServers> Get()
        {
            if (HttpContext.Items.TryGetValue(SPCommsManager.SPRequestContextKey, out var value)
                && value is CallContext context)
            {
                if (context.Admin)
                {
                    // The two where clauses combine as a logical AND, so a deleted row of type 5
                    // is excluded.
                    return from m in db.BackupServer where m.ServerTypeId == 5 where m.Deleted == false select m;
                }
            }

            throw new HttpResponseException(HttpStatusCode.Forbidden);
        }

        #endregion
    }
}
