namespace Garmevan.StoragePlatform.AccountServer.DataTransferObjects
{
    /// <summary>A new schedule of a report (api/report); Params and Delivery come as the XML that is stored.</summary>
    public class dtoReportScheduleCreate
    {
        public string Guid { get; set; }
        public int ReportId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public dtoReportSchedule Schedule { get; set; }
        public string ParamsXml { get; set; }
        public string DeliveryXml { get; set; }
    }
}
