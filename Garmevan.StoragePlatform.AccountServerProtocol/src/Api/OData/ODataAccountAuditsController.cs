/*
 * Answers the AccountAudits OData route with audit rows scoped by the CallContext stored in
 * HttpContext.Items: group admins see audits of accounts in their groups, admins see all, and
 * anyone else gets 403. The query is returned unexecuted against the controller's entity context,
 * which Dispose releases.
 */
using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Routing;
using System;
using System.Linq;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Api.OData
{
    [Authorize(Roles = "admin,groupadmin,readonlyadmin,readonlygroupadmin")]
    public class ODataAccountAuditsController : Microsoft.AspNet.OData.ODataController, IDisposable
    {
        private StoragePlatformEntities db = new StoragePlatformEntities();

        [ODataRoute("AccountAudits")]
        public IQueryable<AuditBackupAccounts> Get()
        {
            object requestContextObj;
            if (HttpContext.Items.TryGetValue(SPCommsManager.SPRequestContextKey, out requestContextObj))
            {
                CallContext requestContext = requestContextObj as CallContext;
                // GroupAdmin wins when both flags are set; an item that isn't a CallContext
                // becomes null here and ends in the 403 below.
                if (requestContext?.GroupAdmin == true)
                {
                    // The ids are loaded into an array first so the join can filter with Contains;
                    // if no row matches the user name, the array is empty and so is the result.
                    int[] groupIds = db.BackupGroupByAdminUser.Where(g => g.AccessUser == requestContext.UserName).Select(g => g.Id).ToArray();
                    return from a in db.AuditBackupAccount
                           join ba in db.BackupAccount on a.BackupAccountId equals ba.Id
                           where groupIds.Contains(ba.BackupGroupId)
                           select a;
                }
                else if (requestContext?.Admin == true)
                {
                    return from a in db.AuditBackupAccount
                           select a;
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
