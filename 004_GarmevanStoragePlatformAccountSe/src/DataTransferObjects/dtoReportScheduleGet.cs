using System;

namespace Garmevan.StoragePlatform.AccountServer.DataTransferObjects
{
    /// <summary>A schedule of a report (api/report).</summary>
    public class dtoReportScheduleGet
    {
        public string CreatedBy { get; set; }
        public string CreatedOn { get; set; }
        public string DeliveryXml { get; set; }
        public string Description { get; set; }
        public string Guid { get; set; }
        public int Id { get; set; }
        public string LastResult { get; set; }
        public DateTime? LastRunDate { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public string Name { get; set; }
        public DateTime? NextRunDate { get; set; }
        public string ParamsXml { get; set; }
        public int ReportId { get; set; }
        public string ScheduleXml { get; set; }
    }
}
