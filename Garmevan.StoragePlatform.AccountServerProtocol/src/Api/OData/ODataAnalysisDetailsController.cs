/*
 * Declares a role-restricted OData controller for analysis details that holds its own entity
 * context but defines no actions.
 */
using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.Common;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Routing;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Web.Http;
using NLog;
using Microsoft.AspNetCore.Mvc;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Api.OData
{
    [Authorize(Roles = "admin,groupadmin,agent,readonlyadmin,readonlygroupadmin")]
    public class ODataAnalysisDetailsController : ODataController
    {
        StoragePlatformEntities db = new StoragePlatformEntities();
    }
}
