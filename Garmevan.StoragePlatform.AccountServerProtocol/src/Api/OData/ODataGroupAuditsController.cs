/*
 * Serves the GroupAudits OData route, returning backup group audit rows scoped by the CallContext
 * in the request. A group admin sees audits only for group ids linked to its user name, and an
 * admin sees all of them. A missing context, a value that is not a CallContext, or neither flag
 * set yields 403.
 */
using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.Common;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Routing;
using Microsoft.AspNetCore.Authorization;
using System;
using System.Linq;
using System.Net;
using System.Web.Http;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Api.OData
{
    [Authorize(Roles = "admin,groupadmin,readonlyadmin,readonlygroupadmin")]
    public class ODataGroupAuditsController : ODataController
    {
        StoragePlatformEntities db = new StoragePlatformEntities();

        /// <summary>
        /// Retrieves change log from edits to Backup Groups
        /// </summary>
        /// <returns>A set of Backup Group edits</returns>

        [ODataRoute("GroupAudits")]
        public IQueryable<AuditBackupGroups> Get()
        {
            if (!HttpContext.Items.TryGetValue(SPCommsManager.SPRequestContextKey, out var t)) throw new HttpResponseException(HttpStatusCode.Forbidden);

            if (t is CallContext callContext)
            {
                if (callContext.GroupAdmin)
                {
                    // Fetched eagerly, then matched with Contains on BackupGroupId directly, since
                    // audit rows carry the group id and need no join; ids [2, 5] keep only audits
                    // of groups 2 and 5.
                    var groupIds = db.BackupGroupByAdminUser
                        .Where(g => g.AccessUser == callContext.UserName)
                        .Select(g => g.Id)
                        .ToList();

                    return db.AuditBackupGroup.Where(a => groupIds.Contains(a.BackupGroupId));
                }

                // Group admin is checked first, so a context flagged as both gets the narrowed
                // set.
                if (callContext.Admin)
                {
                    return db.AuditBackupGroup.Select(a => a);
                }
            }

            throw new HttpResponseException(HttpStatusCode.Forbidden);
        }
    }
}
