/*
 * Serves the Groups OData set, scoped by the CallContext that the request pipeline stores in
 * HttpContext.Items. Group admins see only the groups linked to their user name through the
 * admin-user access table. Full admins see every group. A request with no CallContext, or with
 * neither flag set, gets 403 even after passing the role attribute. The result is returned as a
 * query rather than a list.
 */
#region

using System.Data.Entity;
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
    [Authorize(Roles = "admin,groupadmin,readonlyadmin,readonlygroupadmin")]
    public class ODataGroupsController : ODataController
    {
        /*******************************************************************************/

        #region OData Implementation

        private StoragePlatformEntities db = new StoragePlatformEntities();

        /*******************************************************************************/

        [ODataRoute("Groups")]
        public IQueryable<BackupGroupView> Get()
        {
            if (HttpContext.Items.TryGetValue(SPCommsManager.SPRequestContextKey, out var value)
                && value is CallContext callContext)
            {
                // GroupAdmin is checked first, so a context with both flags gets the restricted
                // view.
                if (callContext.GroupAdmin)
                {
                    // The join produces one row for each matching group and access pair. A group
                    // linked to the same user by two access rows would therefore appear twice.
                    return db.BackupGroupInfo.Join(db.BackupGroupByAdminUser,
                            backupGroup => backupGroup.Id,
                            access => access.Id,
                            (backupGroup, access) => new {backupGroup, access})
                        .Where(h => h.access.AccessUser == callContext.UserName).Select(
                            h => h.backupGroup);
                }

                if (callContext.Admin)
                {
                    return db.BackupGroupInfo.Select(backupGroup => backupGroup);
                }
            }

            // The read-only roles pass the attribute but still reach this line unless the context
            // sets GroupAdmin or Admin.
            throw new HttpResponseException(HttpStatusCode.Forbidden);
        }

        #endregion
    }
}
