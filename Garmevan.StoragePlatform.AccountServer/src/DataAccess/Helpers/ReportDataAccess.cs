using Garmevan.StoragePlatform.AccountServer.DataAccess.Interfaces;

namespace Garmevan.StoragePlatform.AccountServer.DataAccess.Helpers
{
    /// <summary>Data access of the reports (tables Reports, ReportTemplates, ReportSchedules).</summary>
    public class ReportDataAccess : IReportDataAccess
    {
    }
}
