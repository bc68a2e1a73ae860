/*
 * Serves the Features OData route as a query over plugin rows flagged IsFeature, with access
 * decided only by the role attribute on the class.
 */
using Garmevan.StoragePlatform.AccountServer.Models;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Routing;
using Microsoft.AspNetCore.Authorization;
using System.Linq;
using System.Web.Http;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Api.OData
{
    [Authorize(Roles = "admin,groupadmin,readonlyadmin,readonlygroupadmin")]
    public class ODataFeaturesController : ODataController
    {
        StoragePlatformEntities db = new StoragePlatformEntities();

        /// <summary>
        /// Retrieves a list of features
        /// </summary>
        /// <returns>A set of feature information</returns>

        [ODataRoute("Features")]
        public IQueryable<Features> Get()
        {
            // No CallContext filter applies, so every permitted role gets the same feature list;
            // the query stays deferred until the response is produced.
            return db.Plugin.Where(r => r.IsFeature);
        }

    }
}
