/*
 * Declares the restores OData controller, which holds a database context and is open to admin,
 * group admin, agent and read-only roles.
 */
using Garmevan.StoragePlatform.AccountServer.Models;
using Microsoft.AspNet.OData;
using Microsoft.AspNetCore.Authorization;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Api.OData
{
    /// <summary>
    /// Of all the controllers here, only this one admits the agent role.
    /// </summary>
    [Authorize(Roles = "admin,groupadmin,agent,readonlyadmin,readonlygroupadmin")]
    public class ODataRestoresController : ODataController
    {
        /*******************************************************************************/

        #region OData Implementation

        private StoragePlatformEntities db = new StoragePlatformEntities();

        #endregion
    }
}
