using Garmevan.StoragePlatform.AccountServer.ReportServer;

namespace Garmevan.StoragePlatform.AccountServer.Updates
{
    /// <summary>Helps an updater with its files: over the cleaner of the updater's kind of files and the report manager.</summary>
    public class UpdateHelper : IUpdateHelper
    {
        private readonly IUpdateCleaner updateCleaner;
        private readonly IReportManager reportManager;

        public UpdateHelper(IUpdateCleaner updateCleaner, IReportManager reportManager)
        {
            this.updateCleaner = updateCleaner;
            this.reportManager = reportManager;
        }
    }
}
