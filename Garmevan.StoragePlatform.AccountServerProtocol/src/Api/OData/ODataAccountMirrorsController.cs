/*
 * Declares an OData controller for account mirrors, open to the four admin roles, whose only
 * member is an entity context created with each instance; it defines no actions.
 */
using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Routing;
using Microsoft.AspNetCore.Mvc;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Api.OData
{
    [Authorize(Roles = "admin,groupadmin,readonlyadmin,readonlygroupadmin")]
    public class ODataAccountMirrorsController : Microsoft.AspNet.OData.ODataController
    {
        private StoragePlatformEntities db = new StoragePlatformEntities();
    }
}
