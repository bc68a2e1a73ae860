/*
 * Exposes report schedules directly under api/report/Schedules for admins and group admins, with
 * no report in the path. Visibility comes from the private Reports query, which hides Admin
 * reports from group admins and throws Forbidden for callers without a matching CallContext. A
 * schedule whose report falls outside that set is treated as missing. Reads and writes are
 * delegated to a lazily created Common that shares the injected entity context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.AccountServer.DataTransferObjects;
using NLog;
using Garmevan.StoragePlatform.Common;
using System.Data.Entity;
using System.Net;
using System.Web.Http;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Api.Report
{
    [Authorize(Roles = "admin,groupadmin")]
    [Route("api/report/[controller]")]
    public class SchedulesController : ApiController
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly StoragePlatformEntities context;
        private Common _common;

        public SchedulesController(StoragePlatformEntities dbContect)
        {
            context = dbContect;
        }

        public Common CommonCalls => _common == null ? _common = new Common(context, this) : _common;

        private IQueryable<Reports> Reports
        {
            get
            {
                object requestContextObj;
                if (Context.Items.TryGetValue(SPCommsManager.SPRequestContextKey, out requestContextObj))
                {
                    CallContext requestContext = requestContextObj as CallContext;
                    if (requestContext?.GroupAdmin == true)
                    {
                        // Group admin can't view or modify admin reports.
                        return context.Report.Where(r => r.Admin == false);
                    }
                    else if (requestContext?.Admin == true)
                    {
                        return context.Report;
                    }
                }
                throw new HttpResponseException(HttpStatusCode.Forbidden);
            }
        }

        [HttpGet]
        [ProducesResponseType(typeof(List<dtoReportScheduleCreate>), StatusCodes.Status200OK)]
        public IQueryable<dtoReportScheduleGet> GetSchedules()
        {
            // Visible report ids are materialised first so the schedule query can filter with
            // Contains; a caller with no visible reports gets an empty list.
            List<int> reportIds = Reports.Select(r => r.Id).ToList();
            return CommonCalls.GetSchedules().Where(s => reportIds.Contains(s.ReportId));
        }

        [HttpGet("{id}")]
        [ProducesResponseType(typeof(dtoReportScheduleGet), StatusCodes.Status200OK)]
        public async Task<IActionResult> GetSchedule(int id)
        {
            dtoReportScheduleGet schedule = await CommonCalls.GetSchedule(id);
            // Missing schedules and schedules of hidden reports both give 404, so a group admin
            // can't tell that an admin report's schedule exists.
            if (schedule == null || !Reports.Any(r => r.Id == schedule.ReportId))
            {
                return NotFound();
            }

            return Ok(schedule);
        }

        [HttpPost]
        public async Task<IActionResult> Post([FromBody] dtoReportScheduleCreate schedule)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // Unlike the nested route, the target report comes from the body's ReportId, which
            // must be visible to the caller.
            if (!Reports.Any(r => r.Id == schedule.ReportId))
            {
                return NotFound();
            }

            dtoReportScheduleGet scheduleDto = await CommonCalls.Post(schedule);

            logger.Info($"New report schedule '{scheduleDto.Name}' has been added");

            // The anonymous object's Id property fills GetSchedule's id parameter, because route
            // value names ignore case.
            return new CreatedAtActionResult("GetSchedule", "Schedules", new { scheduleDto.Id }, scheduleDto);
        }

        [HttpPut("{id}")]
        public async Task<IActionResult> Put(int id, [FromBody] dtoReportScheduleUpdate schedule)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            dtoReportScheduleGet existing = await CommonCalls.GetSchedule(id);
            // A found schedule under a hidden report gives 404; an unknown id skips this check,
            // and Common.Put decides the outcome.
            if (existing != null && !Reports.Any(r => r.Id == existing.ReportId))
            {
                return NotFound();
            }

            return await CommonCalls.Put(id, schedule);
        }

        [HttpDelete("{id}")]
        public async Task<IActionResult> Delete(int id)
        {
            dtoReportScheduleGet existing = await CommonCalls.GetSchedule(id);
            // Same rule as Put: schedules of hidden reports give 404, and unknown ids go straight
            // to Common.Delete.
            if (existing != null && !Reports.Any(r => r.Id == existing.ReportId))
            {
                return NotFound();
            }

            return await CommonCalls.Delete(id);
        }
    }
}
