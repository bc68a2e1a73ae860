/*
 * Exposes an HTTP GET at api/timezone that returns the time zones from ITimeZoneManager, wrapped
 * in a dtoTimeZonesGet, to callers in the admin, groupadmin or storageadmin roles.
 */
using Garmevan.StoragePlatform.AccountServer.DataTransferObjects;
using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Api.Backup
{
    public class TimeZoneController : ASBaseApiController
    {
        private readonly ITimeZoneManager _timeZoneManager;

        public TimeZoneController(ITimeZoneManager timeZoneManager)
        {
            _timeZoneManager = timeZoneManager;
        }

        /// <summary>
        /// Get all available time zones
        /// </summary>
        /// <response code="200">Successful request</response>
        [ProducesResponseType(typeof(dtoTimeZonesGet), StatusCodes.Status200OK)]
        [Authorize(Roles = "admin,groupadmin,storageadmin")]
        [HttpGet]
        [Route("api/timezone")]
        public IActionResult GetTimeZones()
        {
            // The manager's list is passed through unchanged as the TimeZones property of a 200
            // response.
            return Ok(new dtoTimeZonesGet { TimeZones = _timeZoneManager.GetTimeZones() });
        }
    }
}
