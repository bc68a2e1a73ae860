/*
 * Runs the report manager against the test database through the base class's container, seeding
 * report rows with the Entity Framework context taken from the same scope as the manager. Each
 * test calls ResetLastScan after its rows are saved and before its first lookup. The first test
 * runs an admin-only report and checks its HTML output, its refusal to a caller without Admin, and
 * which categories each kind of caller sees. The second walks an XML report request through
 * create, read, update and delete, with unknown report names and uids refused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Garmevan.StoragePlatform.AccountServer.DataAccess.Enums;
using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.AccountServer.ReportServer;
using Garmevan.StoragePlatform.Common;

using Garmevan.StoragePlatform.AccountServerProtocol;

using Microsoft.Extensions.DependencyInjection;

using Xunit;

namespace Garmevan.StoragePlatform.AccountServer.Tests
{
    /// <summary>
    /// A report as /report/name runs it: its template's query takes the request's values as parameters, and a report
    /// for administrators is refused to others.
    /// </summary>
    public class ReportManagerTests : DatabaseTestBase
    {
        /// <summary>
        /// An admin report with a parameterised query, run by an admin and then by an ordinary
        /// caller.
        /// </summary>
        [Fact]
        public void AReportRunsItsQueryWithTheRequestValuesForThoseAllowed()
        {
            // The provider and scope are disposed at the end of the block; context and manager
            // share the scope.
            using (var provider = Container())
            using (var scope = provider.CreateScope())
            {
                var db = scope.ServiceProvider.GetRequiredService<StoragePlatformEntities>();
                // Only the first group has a size, 7, so its output row can be matched cell for
                // cell.
                db.BackupGroup.Add(new BackupGroups { Name = "reported", GroupType = (int)GroupType.Group, MaxSize = 7, GroupGuid = Guid.NewGuid(), CreatedOn = DateTime.UtcNow });
                db.BackupGroup.Add(new BackupGroups { Name = "unreported", GroupType = (int)GroupType.Group, GroupGuid = Guid.NewGuid(), CreatedOn = DateTime.UtcNow });
                // The query filters on @group, which only the request value named group can fill.
                var template = db.ReportTemplate.Add(new ReportTemplates { Name = "groups", Query = "SELECT Name, MaxSize FROM BackupGroup WHERE Name = @group" });
                // Saved first so the template's Id exists before the report row refers to it as
                // its Generator.
                db.SaveChanges();
                db.Report.Add(new Reports { Name = "GroupSizes", Category = "Admin", Admin = true, Generator = template.Id });
                db.SaveChanges();

                var manager = scope.ServiceProvider.GetRequiredService<IReportManager>();
                manager.ResetLastScan();
                // The key unused has no parameter in the query; the report still runs, so surplus
                // values do no harm.
                var values = new Dictionary<string, string> { { "group", "reported" }, { "unused", "x" } };

                // The result is an HTML table with one cell per selected column, so the row reads
                // name then size.
                var html = manager.GenerateReport(new CallContext { Admin = true }, "GroupSizes", values, CancellationToken.None);
                Assert.Contains("<td>reported</td><td>7</td>", html);
                // The unreported group is absent, which shows the group value reached the query's
                // WHERE clause.
                Assert.DoesNotContain("unreported", html);

                // A caller without Admin gets InvalidOperationException for a report marked Admin.
                Assert.Throws<InvalidOperationException>(() => manager.GenerateReport(new CallContext(), "GroupSizes", values, CancellationToken.None));
                // GetEnterpriseReports maps category to report names; the admin listing holds the
                // Admin category and the non-admin listing lacks that key entirely.
                Assert.Contains("GroupSizes", manager.GetEnterpriseReports(true)["Admin"]);
                Assert.False(manager.GetEnterpriseReports(false).ContainsKey("Admin"));
            }
        }

        [Fact]
        public void AReportRequestIsKeptUnderItsUidAndNamesAKnownReport()
        {
            using (var provider = Container())
            using (var scope = provider.CreateScope())
            {
                var db = scope.ServiceProvider.GetRequiredService<StoragePlatformEntities>();
                // A random suffix keeps this report's name apart from rows left by other runs.
                var name = "Scheduled" + Guid.NewGuid().ToString("N");
                // The report has no Generator; the request calls below need only a report of that
                // name.
                db.Report.Add(new Reports { Name = name, Category = "Scheduled", Admin = true });
                db.SaveChanges();
                var manager = scope.ServiceProvider.GetRequiredService<IReportManager>();
                manager.ResetLastScan();

                // A request naming an unknown report throws ArgumentException.
                Assert.Throws<ArgumentException>(() => manager.CreateReportRequest("<request><report>NoSuchReport</report></request>"));
                // The request is XML; the returned uid is how the stored request text is found
                // again, by substring match.
                var uid = manager.CreateReportRequest("<request><report>" + name + "</report><mailTo>a@example.com</mailTo></request>");
                var stored = manager.GetReportRequests().Single(r => r.Contains(uid));
                Assert.Contains("a@example.com", stored);

                // The update names the existing uid inside the XML, and the stored text is
                // replaced, so the new mail address is what appears.
                manager.UpdateReportRequest("<request><uid>" + uid + "</uid><report>" + name + "</report><mailTo>b@example.com</mailTo></request>");
                Assert.Contains("b@example.com", manager.GetReportRequests().Single(r => r.Contains(uid)));
                // A uid that matches no stored request is refused.
                Assert.Throws<ArgumentException>(() => manager.UpdateReportRequest("<request><uid>" + Guid.NewGuid() + "</uid><report>" + name + "</report></request>"));

                manager.DeleteReportRequest(uid);
                Assert.DoesNotContain(manager.GetReportRequests(), r => r.Contains(uid));
                // Deleting the same uid a second time throws, as it no longer exists.
                Assert.Throws<ArgumentException>(() => manager.DeleteReportRequest(uid));
            }
        }
    }
}
