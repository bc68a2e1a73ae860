/*
 * Create, read, update and delete operations for report schedules over an Entity Framework
 * context, returning results for an API controller. The Schedules property is the shared starting
 * point: it reads the controller's request state and, for a group administrator, limits schedules
 * to those created by users in that administrator's backup group. Reads, updates and deletes all
 * go through it, while Post adds straight to the table. GetSchedules turns entities into transfer
 * objects and GetSchedule picks one by id. Put writes only the fields that were supplied, and
 * Delete removes a schedule inside a transaction.
 */
using System;
using System.Data.Entity;
using System.Globalization;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using System.Threading.Tasks;
using Garmevan.StoragePlatform.AccountServer.DataTransferObjects;
using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.Common;
using NLog;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Api.Report
{
    public class Common
    {
        /// <summary>
        /// Shared by every method; nothing is stored until SaveChangesAsync is called on it.
        /// </summary>
        private readonly StoragePlatformEntities context;

        /// <summary>
        /// Used only to read the per-request items that hold the caller's state.
        /// </summary>
        private readonly System.Web.Http.ApiController controller;

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public Common(StoragePlatformEntities context, System.Web.Http.ApiController controller)
        {
            this.context = context;
            this.controller = controller;
        }

        public IQueryable<ReportSchedules> Schedules
        {
            get
            {
                // If the key is missing, the state is not a CallContext, or the caller is not a
                // group admin, the whole table is returned with no filter.
                if (this.controller.Context.Items.TryGetValue(SPCommsManager.SPRequestContextKey, out var state))
                {
                    if (state is CallContext context && context.GroupAdmin)
                    {
                        // Matches on the creator's name string. For example, with backup group 5,
                        // a schedule is kept only if its CreatedBy equals the Name of some user
                        // whose AdminBackupGroupId is 5.
                        return this.context.ReportSchedule.Where(a => this.context.AccessUser
                            .Where(u => u.AdminBackupGroupId == context.AdminBackupGroup.Value)
                            .Select(u => u.Name).Contains(a.CreatedBy));
                    }
                }

                return this.context.ReportSchedule;
            }
        }

        /// <summary>
        /// Returns a composable query that runs only when enumerated, so the group filter and this
        /// projection are sent to the database together.
        /// </summary>
        public IQueryable<dtoReportScheduleGet> GetSchedules()
        {
            return this.Schedules.Where(r => r.Guid != "00000000-0000-0000-0000-000000000000").Select(r => new dtoReportScheduleGet
            {
                Id = r.Id,
                ReportId = r.ReportId,
                Guid = r.Guid,
                Name = r.Name,
                Description = r.Description,
                NextRunDate = r.NextRunDate,
                LastRunDate = r.LastRunDate,
                LastResult = r.LastResult,
                ParamsXml = r.Params,
                ScheduleXml = r.Schedule,
                DeliveryXml = r.Delivery,
                CreatedBy = r.CreatedBy,
                CreatedOn = r.CreatedOn,
                ModifiedOn = r.ModifiedOn,
                ModifiedBy = r.ModifiedBy
            });
        }

        public async Task<dtoReportScheduleGet> GetSchedule(int id)
        {
            // Yields null when no row matches, including rows hidden by the group filter, and
            // throws if more than one row has the id.
            return await this.GetSchedules().SingleOrDefaultAsync(r => r.Id == id);
        }

        public async Task<dtoReportScheduleGet> Post(
            dtoReportScheduleCreate schedule)
        {
            // A Guid from the caller is kept, otherwise a new one is made. CreatedOn is stored as
            // an invariant-culture string, while ModifiedOn stays a DateTime. Both user fields
            // come from the current thread principal.
            ReportSchedules dbSchedule = new ReportSchedules
            {
                Guid = schedule.Guid ?? Guid.NewGuid().ToString(),
                ReportId = schedule.ReportId,
                Name = schedule.Name,
                Description = schedule.Description,
                NextRunDate = schedule.Schedule.GetLegacySchedule().GetNextRun(),
                Params = schedule.ParamsXml,
                Schedule = schedule.Schedule.ScheduleXml,
                Delivery = schedule.DeliveryXml,
                CreatedOn = DateTime.UtcNow.ToString(CultureInfo.InvariantCulture),
                ModifiedOn = DateTime.UtcNow,
                CreatedBy = System.Threading.Thread.CurrentPrincipal.Identity.Name,
                ModifiedBy = System.Threading.Thread.CurrentPrincipal.Identity.Name
            };

            this.context.ReportSchedule.Add(dbSchedule);

            // The database assigns Id during the save, so the returned object must be built after
            // this call.
            await this.context.SaveChangesAsync();

            return new dtoReportScheduleGet
            {
                Id = dbSchedule.Id,
                ReportId = dbSchedule.ReportId,
                Guid = dbSchedule.Guid,
                Name = dbSchedule.Name,
                Description = dbSchedule.Description,
                NextRunDate = dbSchedule.NextRunDate,
                LastRunDate = dbSchedule.LastRunDate,
                LastResult = dbSchedule.LastResult,
                ParamsXml = dbSchedule.Params,
                ScheduleXml = dbSchedule.Schedule,
                DeliveryXml = dbSchedule.Delivery,
                CreatedBy = dbSchedule.CreatedBy,
                CreatedOn = dbSchedule.CreatedOn,
                ModifiedOn = dbSchedule.ModifiedOn,
                ModifiedBy = dbSchedule.ModifiedBy
            };
        }

        public async Task<IActionResult> Put(
            int id,
            dtoReportScheduleUpdate schedule)
        {
            // Going through Schedules means a group admin gets NotFound for another group's
            // schedule, just as for a missing id.
            ReportSchedules dbSchedule = await this.Schedules.FirstOrDefaultAsync(s => s.Id == id);

            if (dbSchedule == null)
            {
                logger.Info("Report schedule with id {0} not found", id);
                return new NotFoundResult();
            }

            // Null means leave the field unchanged, so Put cannot set a field to null.
            if (schedule.Name != null)
            {
                dbSchedule.Name = schedule.Name;
            }

            if (schedule.Description != null)
            {
                dbSchedule.Description = schedule.Description;
            }

            if (schedule.Schedule != null)
            {
                // The next run date is worked out again from the new schedule before it is
                // serialized.
                dbSchedule.NextRunDate = schedule.Schedule.GetLegacySchedule().GetNextRun();
                dbSchedule.Schedule = Serialization.ToXml(schedule.Schedule);
            }

            if (schedule.Params != null)
            {
                dbSchedule.Params = Serialization.ToXml(schedule.Params);
            }

            if (schedule.Delivery != null)
            {
                dbSchedule.Delivery = Serialization.ToXml(schedule.Delivery);
            }

            dbSchedule.ModifiedOn = DateTime.UtcNow;
            dbSchedule.ModifiedBy = System.Threading.Thread.CurrentPrincipal.Identity.Name;

            await this.context.SaveChangesAsync();
            logger.Info("ReportSchedule " + dbSchedule.Name + " has been updated");

            // Success returns 204 with no body.
            return new StatusCodeResult(204);
        }

        public async Task<IActionResult> Delete(int id)
        {
            // An early NotFound return disposes the transaction without committing, which rolls it
            // back.
            using (context.Database.BeginTransaction())
            {
                ReportSchedules schedule = await this.Schedules.FirstOrDefaultAsync(s => s.Id == id);

                if (schedule == null)
                {
                    return new NotFoundResult();
                }

                context.ReportSchedule.Remove(schedule);
                await context.SaveChangesAsync();
                // Committed only after the removal has been saved; the log line runs after the
                // commit.
                context.Database.CurrentTransaction.Commit();
                logger.Info("Deleting report schedule {0}", schedule.Name);
            }

            // Success returns 200 with no body, unlike Put's 204.
            return new OkResult();
        }
    }
}
