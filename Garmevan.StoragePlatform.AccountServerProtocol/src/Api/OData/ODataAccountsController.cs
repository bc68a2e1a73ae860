/*
 * Serves the Accounts OData route as a query over backup account views, narrowed by the
 * CallContext found in the request items. An agent gets only the account whose Guid equals its
 * user name. A group admin gets accounts in groups linked to its user name, and an admin gets all
 * rows; any other caller gets 403. The query is built here but runs later, so the entity context
 * field must stay open until the response is written.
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
    [Authorize(Roles = "admin,groupadmin,agent,readonlyadmin,readonlygroupadmin")]
    public class ODataAccountsController : ODataController, IDisposable
    {
        /// <summary>
        /// One entity context per controller instance, released in Dispose once the deferred query
        /// has been used.
        /// </summary>
        StoragePlatformEntities db = new StoragePlatformEntities();

        /// <summary>
        /// Retrieve a list of Backup accounts
        /// </summary>
        /// <returns>A set of Backup account information</returns>

        [ODataRoute("Accounts")]
        public IQueryable<BackupAccountView> Get()
        {
            // Without a context stored under this key no filter can be chosen, so the request is
            // refused instead of returning unfiltered rows.
            if (!HttpContext.Items.TryGetValue(SPCommsManager.SPRequestContextKey, out var t)) throw new HttpResponseException(HttpStatusCode.Forbidden);

            if (t is CallContext callContext)
            {
                // Flags are tested in the order agent, group admin, admin, so a context with
                // several flags set gets the first matching branch.
                if (callContext.Agent)
                {
                    return db.BackupAccountInfo.Where(backupAccount => backupAccount.Guid == callContext.UserName);
                }
                
                if (callContext.GroupAdmin)
                {
                    // The join pairs each account with access rows whose Id equals its
                    // BackupGroupId, then keeps pairs whose AccessUser is the caller, so only
                    // accounts in the caller's groups survive.
                    return db.BackupAccountInfo.Join(db.BackupGroupByAdminUser,
                        backupAccount => backupAccount.BackupGroupId,
                        access => access.Id,
                        (backupAccount, access) => new { backupAccount, access })
                        .Where(j => j.access.AccessUser == callContext.UserName)
                        .Select(x => x.backupAccount);
                }
                
                if (callContext.Admin)
                {
                    return db.BackupAccountInfo.Select(backupAccounts => backupAccounts);
                }
            }

            throw new HttpResponseException(HttpStatusCode.Forbidden);
        }

        public void Dispose()
        {
            db.Dispose();
        }
    }
}
