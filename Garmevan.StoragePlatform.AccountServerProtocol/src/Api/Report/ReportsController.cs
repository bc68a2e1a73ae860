/*
 * Serves report definitions and their schedules under api/report/Reports for admins and group
 * admins. Every action starts from the Reports property, which hides reports flagged Admin from
 * group admins, so a report outside the caller's view behaves as missing. Schedule work goes
 * through a lazily created Common that shares the injected entity context. Schedule actions
 * confirm the parent report is visible, and reads, updates and deletes refuse a found schedule
 * tied to another report. The children segment only accepts "schedules"; other values give 400.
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
using System.Net;
using System.Data.Entity;
using System.Web.Http;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Api.Report
{
    [Authorize(Roles = "admin,groupadmin")]
    [Route("api/report/[controller]")]
    public class ReportsController : ApiController
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly StoragePlatformEntities context;
        private Common _common;

        public ReportsController(StoragePlatformEntities dbContect)
        {
            context = dbContect;
        }

        /// <summary>
        /// Creates one Common on first use, handing it the entity context and this controller, and
        /// reuses it for later calls on this instance.
        /// </summary>
        public Common CommonCalls => _common == null ? _common = new Common(context, this) : _common;

        /// <summary>
        /// Base query for every action: group admins get only reports with Admin false, and admins
        /// get all. A missing context item, a non-CallContext item or a caller with neither flag
        /// makes the getter throw Forbidden. GroupAdmin is checked first, so a caller with both
        /// flags is treated as a group admin.
        /// </summary>
        public IQueryable<Reports> Reports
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
        [ProducesResponseType(typeof(List<dtoReport>), StatusCodes.Status200OK)]
        public IQueryable<dtoReport> GetReports()
        {
            // Projects visible reports to dtoReport inside the query and casts the stored TypeId
            // to the report enum; the result stays queryable for further filtering.
            return Reports.Select(r => new dtoReport()
            {
                Id = r.Id,
                Admin = r.Admin,
                Category = r.Category,
                Configuration = r.Configuration,
                Description = r.Description,
                Generator = r.Generator,
                LastSent = r.LastSent,
                MailFrom = r.MailFrom,
                MailTo = r.MailTo,
                Name = r.Name,
                Template = r.Template,
                Type = (AccountServer.DataAccess.Enums.Report)r.TypeId,
                UpdatedOn = r.UpdatedOn
            });
        }

        [HttpGet("{id}")]
        [ProducesResponseType(typeof(dtoReport), StatusCodes.Status200OK)]
        public async Task<IActionResult> GetReport(int id)
        {
            // The id filter runs on the already scoped query, so a report hidden from a group
            // admin gives 404 just as a missing one does; SingleOrDefaultAsync throws if two rows
            // share the id.
            dtoReport report = await Reports.Select(r => new dtoReport()
            {
                Id = r.Id,
                Admin = r.Admin,
                Category = r.Category,
                Configuration = r.Configuration,
                Description = r.Description,
                Generator = r.Generator,
                LastSent = r.LastSent,
                MailFrom = r.MailFrom,
                MailTo = r.MailTo,
                Name = r.Name,
                Template = r.Template,
                Type = (AccountServer.DataAccess.Enums.Report)r.TypeId,
                UpdatedOn = r.UpdatedOn
            }).SingleOrDefaultAsync(r => r.Id == id);
            if (report == null)
            {
                return NotFound();
            }

            return Ok(report);
        }

        [HttpGet("{id}/{children}")]
        [ProducesResponseType(typeof(List<dtoReportScheduleCreate>), StatusCodes.Status200OK)]
        public IQueryable<dtoReportScheduleGet> GetSchedules(int id, string children)
        {
            // Casting Id to int? makes an absent report yield null rather than 0, so a visible
            // report with id 0 is still found. This check runs before the segment check, so an
            // unknown report gives 404 even when the segment is bad.
            if (Reports.Where(r => r.Id == id).Select(r => (int?)r.Id).SingleOrDefault() == null)
            {
                throw new HttpResponseException(HttpStatusCode.NotFound);
            }

            if (children == "schedules")
            {
                return CommonCalls.GetSchedules().Where(s => s.ReportId == id);
            }
            else
            {
                throw new HttpResponseException(HttpStatusCode.BadRequest);
            }
        }

        [HttpGet("{id}/{children}/{childId}")]
        [ProducesResponseType(typeof(dtoReportScheduleGet), StatusCodes.Status200OK)]
        public async Task<IActionResult> GetOneSchedule(int id, string children, int childId)
        {
            // Here the segment is checked first, so a bad segment gives 400 even when the report
            // doesn't exist.
            if (children == "schedules")
            {
                if (!Reports.Any(r => r.Id == id))
                {
                    return NotFound();
                }

                dtoReportScheduleGet schedule = await CommonCalls.GetSchedule(childId);
                // A schedule belonging to another report gives 404, so a schedule can only be read
                // through its own report.
                if (schedule == null || schedule.ReportId != id)
                {
                    return NotFound();
                }

                return Ok(schedule);
            }
            else
            {
                throw new HttpResponseException(HttpStatusCode.BadRequest);
            }
        }

        [HttpPost("{id}/{children}")]
        public async Task<IActionResult> PostSchedule(int id, string children, [FromBody] dtoReportScheduleCreate schedule)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            if (!Reports.Any(r => r.Id == id))
            {
                return NotFound();
            }

            // The route id overrides any ReportId sent in the body, so the schedule can only be
            // attached to the report whose visibility was just checked.
            schedule.ReportId = id;

            if (children == "schedules")
            {
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                // The Id of the dto returned by Common.Post fills childId in the Location route
                // below.
                dtoReportScheduleGet scheduleDto = await CommonCalls.Post(schedule);

                logger.Info($"New report schedule '{scheduleDto.Name}' has been added");

                // Points Location at GetOneSchedule for the new schedule under this report.
                return new CreatedAtActionResult("GetOneSchedule", "Reports", new { id, children, childId = scheduleDto.Id }, scheduleDto);
            }
            else
            {
                return BadRequest();
            }
        }

        [HttpPut("{reportId}/{children}/{scheduleId}")]
        public async Task<IActionResult> PutSchedule(int reportId, string children, int scheduleId, [FromBody] dtoReportScheduleUpdate schedule)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            if (!Reports.Any(r => r.Id == reportId))
            {
                return NotFound();
            }

            if (children == "schedules")
            {
                dtoReportScheduleGet existing = await CommonCalls.GetSchedule(scheduleId);
                // Only a found schedule tied to another report is refused; a missing scheduleId
                // passes through, and Common.Put decides the response.
                if (existing != null && existing.ReportId != reportId)
                {
                    return NotFound();
                }

                return await CommonCalls.Put(scheduleId, schedule);
            }
            else
            {
                return BadRequest();
            }
        }

        [HttpDelete("{id}/{children}/{childId}")]
        public async Task<IActionResult> DeleteSchedule(int id, string children, int childId)
        {
            if (!Reports.Any(r => r.Id == id))
            {
                return NotFound();
            }

            if (children == "schedules")
            {
                // Same ownership rule as PutSchedule: a schedule under another report gives 404,
                // and a missing one is left to Common.Delete.
                dtoReportScheduleGet existing = await CommonCalls.GetSchedule(childId);
                if (existing != null && existing.ReportId != id)
                {
                    return NotFound();
                }

                return await CommonCalls.Delete(childId);
            }
            else
            {
                return BadRequest();
            }
        }
    }
}
