/*
 * Stores the console's report requests as ReportSchedule rows and delivers them on demand. Create
 * and Update parse the request XML and read its report, schedule and mailTo elements through the
 * case-insensitive Child lookup. They resolve the report with GetReport, so an unknown name throws
 * before anything is saved, and they store the whole XML compactly as Params.
 * DeliverEntepriseReport runs the report through GenerateReport, mails it synchronously, and then
 * marks the matching schedule row, if there is one, as run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.Common;

namespace Garmevan.StoragePlatform.AccountServer.ReportServer
{
    /// <summary>
    /// The report requests of the console (reports.*): XML documents that name a report (element "report"), its
    /// parameters (children of "params"), whom to mail it to ("mailTo") and its schedule ("schedule"). Each is kept as a
    /// row of ReportSchedule: its uid (element "uid") is the row's Guid, the whole request its Params.
    /// </summary>
    public partial class ReportManager
    {
        /// <inheritdoc />
        public string[] GetReportRequests()
        {
            // Ordering by Id returns the requests in the order their rows were stored. Each
            // element is the stored XML, which carries its own uid.
            return db.ReportSchedule.OrderBy(s => s.Id).Select(s => s.Params).ToArray();
        }

        /// <inheritdoc />
        public string CreateReportRequest(string request)
        {
            var xml = XElement.Parse(request);
            var uid = Guid.NewGuid().ToString();
            // The uid is written into the XML before it is serialized to Params, so a caller of
            // GetReportRequests can read it and pass it back to Update or Delete. A uid element
            // already present in the request is overwritten.
            SetValue(xml, "uid", uid);
            var reportName = Value(xml, "report");
            // GetReport throws ArgumentException for a missing or unknown report name, so no row
            // is added in that case.
            var report = GetReport(reportName);
            // With no current call context, CreatedBy is left null.
            var callContext = Globals.ExistingCallContext;
            db.ReportSchedule.Add(new ReportSchedules
            {
                Guid = uid,
                Name = reportName,
                ReportId = report.Id,
                Schedule = Value(xml, "schedule"),
                Delivery = Value(xml, "mailTo"),
                Params = xml.ToString(SaveOptions.DisableFormatting),
                CreatedBy = callContext?.UserName,
                CreatedOn = DateTime.UtcNow.ToString("o"),
            });
            db.SaveChanges();
            return uid;
        }

        /// <inheritdoc />
        public void UpdateReportRequest(string request)
        {
            var xml = XElement.Parse(request);
            var uid = Value(xml, "uid");
            // A request whose uid matches no row throws ArgumentException before any field is
            // changed.
            var schedule = db.ReportSchedule.FirstOrDefault(s => s.Guid == uid) ?? throw new ArgumentException("There is no report request " + uid);
            var reportName = Value(xml, "report");
            schedule.Name = reportName;
            schedule.ReportId = GetReport(reportName).Id;
            schedule.Schedule = Value(xml, "schedule");
            schedule.Delivery = Value(xml, "mailTo");
            schedule.Params = xml.ToString(SaveOptions.DisableFormatting);
            schedule.ModifiedBy = Globals.ExistingCallContext?.UserName;
            schedule.ModifiedOn = DateTime.UtcNow;
            db.SaveChanges();
        }

        /// <inheritdoc />
        public void DeleteReportRequest(string uid)
        {
            var schedule = db.ReportSchedule.FirstOrDefault(s => s.Guid == uid) ?? throw new ArgumentException("There is no report request " + uid);
            db.ReportSchedule.Remove(schedule);
            db.SaveChanges();
        }

        /// <inheritdoc />
        public void DeleteReportRequests(string[] uids)
        {
            var keys = uids.ToList(); // a list: EF6 cannot translate the span Contains that an array binds to
            // Uids that match no row are ignored, and an empty array removes nothing. All matching
            // rows go in a single SaveChanges.
            db.ReportSchedule.RemoveRange(db.ReportSchedule.Where(s => keys.Contains(s.Guid)));
            db.SaveChanges();
        }

        /// <inheritdoc />
        public void DeliverEntepriseReport(string requestXml)
        {
            var xml = XElement.Parse(requestXml);
            var reportName = Value(xml, "report");
            var mailTo = Value(xml, "mailTo");
            var report = GetReport(reportName);
            // The request's own mailTo takes precedence. An empty or whitespace-only mailTo falls
            // back to the report's MailTo.
            if (string.IsNullOrWhiteSpace(mailTo))
            {
                mailTo = report.MailTo;
            }

            if (string.IsNullOrWhiteSpace(mailTo))
            {
                throw new InvalidOperationException("The report request names no address to mail the report " + reportName + " to");
            }

            // Each child of params becomes a parameter named by its local name. For example,
            // <params><From>1</From></params> gives {"From": "1"}, which GenerateReport binds as
            // @From if the query names it. Two children whose names differ only in case make
            // ToDictionary throw. A request with no params element runs with no parameters.
            var parameters = Child(xml, "params")?.Elements().ToDictionary(e => e.Name.LocalName, e => e.Value, StringComparer.OrdinalIgnoreCase)
                             ?? new Dictionary<string, string>();
            // With a null call context, GenerateReport refuses admin-only reports.
            var body = GenerateReport(Globals.ExistingCallContext, reportName, parameters, CancellationToken.None);
            // An empty report Subject falls back to the report's name.
            smtpHelper.SendMailAsync(mailTo, string.IsNullOrEmpty(report.Subject) ? report.Name : report.Subject, body).GetAwaiter().GetResult();
            // The schedule row is updated only after the mail was sent. If generation or sending
            // throws, LastRunDate and LastResult keep their old values. A request without a uid,
            // such as one that was never stored, updates nothing.
            var uid = Value(xml, "uid");
            var schedule = uid == null ? null : db.ReportSchedule.FirstOrDefault(s => s.Guid == uid);
            if (schedule != null)
            {
                schedule.LastRunDate = DateTime.UtcNow;
                schedule.LastResult = "OK";
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Matches children by local name, ignoring case and namespace; the first match wins.
        /// </summary>
        private static XElement Child(XElement xml, string name)
        {
            return xml.Elements().FirstOrDefault(e => string.Equals(e.Name.LocalName, name, StringComparison.OrdinalIgnoreCase));
        }

        private static string Value(XElement xml, string name) => Child(xml, name)?.Value;

        /// <summary>
        /// Adds the child at the end when it is missing, otherwise replaces its text.
        /// </summary>
        private static void SetValue(XElement xml, string name, string value)
        {
            var child = Child(xml, name);
            if (child == null)
            {
                xml.Add(new XElement(name, value));
            }
            else
            {
                child.Value = value;
            }
        }
    }
}
