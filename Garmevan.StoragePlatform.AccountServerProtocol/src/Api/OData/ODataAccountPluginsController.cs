/*
 * Answers the AccountPlugins OData route with plugin rows scoped by the CallContext in
 * HttpContext.Items: group admins see plugins of accounts in their groups, admins see all, and
 * anyone else gets 403. The returned query runs later on the controller's entity context, which
 * Dispose releases.
 */
using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.Common;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Routing;
using Microsoft.AspNetCore.Authorization;
using System;
using System.Linq;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Api.OData
{
    [Authorize(Roles = "admin,groupadmin,readonlyadmin,readonlygroupadmin")]
    public class ODataAccountPluginsController : Microsoft.AspNet.OData.ODataController, IDisposable
    {
        private StoragePlatformEntities db = new StoragePlatformEntities();

        [ODataRoute("AccountPlugins")]
        public IQueryable<BackupAccountPlugins> Get()
        {
            object requestContextObj;
            if (HttpContext.Items.TryGetValue(SPCommsManager.SPRequestContextKey, out requestContextObj))
            {
                CallContext requestContext = requestContextObj as CallContext;
                // Checked before Admin, so a caller flagged as both is limited to their groups; a
                // missing or non-CallContext item leads to the 403 below.
                if (requestContext?.GroupAdmin == true)
                {
                    // Ids of the admin-user rows matching the caller's name are loaded into an
                    // array so Contains can filter the join; an empty array returns no plugins.
                    int[] groupIds = db.BackupGroupByAdminUser.Where(g => g.AccessUser == requestContext.UserName).Select(g => g.Id).ToArray();
                    return from ap in db.BackupAccountPlugin
                           join ba in db.BackupAccount on ap.BackupAccountId equals ba.Id
                           where groupIds.Contains(ba.BackupGroupId)
                           select ap;
                }
                else if (requestContext?.Admin == true)
                {
                    return from ap in db.BackupAccountPlugin
                           select ap;
                }
            }
            throw new System.Web.Http.HttpResponseException(System.Net.HttpStatusCode.Forbidden);
        }

        public void Dispose()
        {
            db.Dispose();
        }
    }
}
