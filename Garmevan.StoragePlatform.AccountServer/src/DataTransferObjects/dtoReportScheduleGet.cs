/*
 * A stored report schedule as returned: the fields of a new schedule plus its id, who created and
 * changed it and when, the result and time of its last run, its next run, and the schedule as
 * stored XML.
 */
using System;

namespace Garmevan.StoragePlatform.AccountServer.DataTransferObjects
{
    /// <summary>A schedule of a report (api/report).</summary>
    public class dtoReportScheduleGet : dtoReportScheduleCreate
    {
        public string CreatedBy { get; set; }
        public string CreatedOn { get; set; }
        public int Id { get; set; }
        public string LastResult { get; set; }
        public DateTime? LastRunDate { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public DateTime? NextRunDate { get; set; }
        public string ScheduleXml { get; set; }
    }
}
