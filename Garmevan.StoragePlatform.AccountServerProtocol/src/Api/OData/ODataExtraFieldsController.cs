/*
 * Serves the ExtraFields OData route, returning backup account field rows filtered by the
 * CallContext in the request items. A group admin gets fields whose account belongs to one of its
 * groups. These are found by joining each field to BackupAccount on BackupAccountId. An admin gets
 * every row. Agents are not in the role list, and any context that is neither group admin nor
 * admin gets 403.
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
    public class ODataExtraFieldsController : ODataController
    {
        StoragePlatformEntities db = new StoragePlatformEntities();

        /// <summary>
        /// Retrieve a list of account fields
        /// </summary>
        /// <returns>A set of Backup account fields</returns>

        [ODataRoute("ExtraFields")]
        public IQueryable<BackupAccountFields> Get()
        {
            // With no context under this key the caller is refused, so no branch ever runs without
            // knowing who is asking.
            if (!HttpContext.Items.TryGetValue(SPCommsManager.SPRequestContextKey, out var t)) throw new HttpResponseException(HttpStatusCode.Forbidden);

            if (t is CallContext callContext)
            {
                if (callContext.GroupAdmin)
                {
                    // Read into memory first so the group check is a plain id list in the query;
                    // an empty list leaves the result empty.
                    var groupIds = db.BackupGroupByAdminUser
                        .Where(g => g.AccessUser == callContext.UserName)
                        .Select(g => g.Id)
                        .ToList();

                    return db.BackupAccountField.Join(db.BackupAccount,
                            backupAccount => backupAccount.BackupAccountId,
                            ba => ba.Id,
                            (backupAccounts, ba) => new { backupAccounts, ba })
                        .Where(h => groupIds.Contains(h.ba.BackupGroupId))
                        .Select(x => x.backupAccounts);
                }

                if (callContext.Admin)
                {
                    return db.BackupAccountField.Select(a => a);
                }
            }

            throw new HttpResponseException(HttpStatusCode.Forbidden);
        }
    }
}
