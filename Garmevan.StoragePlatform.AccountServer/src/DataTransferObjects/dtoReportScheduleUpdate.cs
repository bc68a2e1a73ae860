using System.Collections.Generic;

namespace Garmevan.StoragePlatform.AccountServer.DataTransferObjects
{
    /// <summary>Changes to a schedule of a report (api/report); a null field stays as it is.</summary>
    public class dtoReportScheduleUpdate
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public dtoReportSchedule Schedule { get; set; }
        public List<dtoKeyValue> Params { get; set; }
        public List<dtoKeyValue> Delivery { get; set; }
    }
}
