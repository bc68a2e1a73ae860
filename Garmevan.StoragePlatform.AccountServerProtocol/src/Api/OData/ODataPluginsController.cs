/*
 * Exposes Plugin rows whose IsFeature is false as the Plugins OData set. Unlike the other
 * controllers here, it reads no CallContext, so every role that passes the attribute sees the same
 * rows.
 */
#region

using System.Linq;
using Garmevan.StoragePlatform.AccountServer.Models;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Routing;
using Microsoft.AspNetCore.Authorization;

#endregion

namespace Garmevan.StoragePlatform.AccountServerProtocol.Api.OData
{
    [Authorize(Roles = "admin,groupadmin,readonlyadmin,readonlygroupadmin")]
    public class ODataPluginsController : ODataController
    {
        /*******************************************************************************/

        #region OData Implementation

        private StoragePlatformEntities db = new StoragePlatformEntities();

        /*******************************************************************************/

        [ODataRoute("Plugins")]
        public IQueryable<Features> Get()
        {
            // Rows with IsFeature set to true never appear in this set.
            return db.Plugin.Where(r => r.IsFeature == false);
        }

        #endregion
    }
}
