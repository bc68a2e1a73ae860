/*
 * Serves the Analysis OData route, returning backup analysis rows limited to what the CallContext
 * in the request allows. The group admin and agent branches join each analysis to BackupAccount by
 * BackupAccountId and filter on the account: by group for a group admin, by Guid for an agent. An
 * admin gets the whole set. Group admin is tested before agent here.
 */
using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.Common;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Routing;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.Linq;
using System.Net;
using System.Web.Http;
using NLog;
using System.Data.Entity;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Api.OData
{
    [Authorize(Roles = "admin,groupadmin,agent,readonlyadmin,readonlygroupadmin")]
    public class ODataAnalysisController : ODataController
    {
        StoragePlatformEntities db = new StoragePlatformEntities();

        [ODataRoute("Analysis")]
        public IQueryable<AccountServer.Models.Analysis> Get()
        {
            // The returned query runs after this method returns, so the context is disposed along
            // with the response rather than at the end of the method.
            HttpContext.Response.RegisterForDispose(db);
            if (!HttpContext.Items.TryGetValue(SPCommsManager.SPRequestContextKey, out object serverContext)) throw new HttpResponseException(HttpStatusCode.Forbidden);

            var callContext = serverContext as CallContext;

            if (callContext != null && callContext.GroupAdmin)
            {
                // Materialised now so the Contains below turns into a fixed list of ids in the
                // query; for a user administering groups 3 and 7, only analyses of accounts in
                // those groups come back, and an empty list yields no rows.
                var groupIds = db.BackupGroupByAdminUser
                    .Where(g => g.AccessUser == callContext.UserName)
                    .Select(g => g.Id)
                    .ToList();

                return db.BackupAnalysis
                    .Join(
                        db.BackupAccount,
                        analysis => analysis.BackupAccountId,
                        a => a.Id,
                        (analysis, a) => new { analysis, a })
                    .Where(h => groupIds.Contains(h.a.BackupGroupId))
                    .Select(h => h.analysis);
            }

            if (callContext != null && callContext.Agent)
            {
                // An agent's user name is matched against the account Guid, so it sees analyses of
                // that one account only.
                return db.BackupAnalysis
                    .Join(
                        db.BackupAccount,
                        analysis => analysis.BackupAccountId,
                        a => a.Id,
                        (analysis, a) => new { analysis, a }
                        )
                    .Where(h => h.a.Guid == callContext.UserName)
                    .Select(h => h.analysis);
            }

            if (callContext.Admin) return db.BackupAnalysis.Select(analysis => analysis);

            throw new HttpResponseException(HttpStatusCode.Forbidden);
        }
    }
}
