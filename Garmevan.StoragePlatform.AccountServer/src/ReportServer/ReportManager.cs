/*
 * Runs and mails reports defined in the database. Reports and templates are cached in static
 * dictionaries shared by every instance and guarded by Gate. Loading reads the database outside
 * the lock and only swaps the result in under it, and ResetLastScan clears both caches so the next
 * use reloads them. GenerateReport checks the caller's admin right, finds the template whose Id
 * equals the report's Generator, runs its query on the context's own connection with bound
 * parameters, and writes the rows as an HTML-encoded table. Writes go through Update, which
 * changes the tracked row and then resets the cache, because the cached copies are read with
 * AsNoTracking.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.Common;

using NLog;

namespace Garmevan.StoragePlatform.AccountServer.ReportServer
{
    /// <summary>
    /// Reports over the account server's database. A report (table Report) names its generator, the report template
    /// (table ReportTemplate) whose query gives its rows; the rows are written as an HTML table. The reports and
    /// templates are read once and kept until the last scan is reset.
    /// </summary>
    public partial class ReportManager : IReportManager
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Gate guards both static caches across all instances and all database contexts.
        /// </summary>
        private static readonly object Gate = new object();
        private static Dictionary<string, Reports> reports;
        private static Dictionary<int, ReportTemplates> templates;

        private readonly StoragePlatformEntities db;
        private readonly ISmtpHelper smtpHelper;

        public ReportManager(StoragePlatformEntities db, ISmtpHelper smtpHelper)
        {
            this.db = db;
            this.smtpHelper = smtpHelper;
        }

        /// <inheritdoc />
        public void ResetLastScan()
        {
            lock (Gate)
            {
                reports = null;
                templates = null;
            }
        }

        /// <inheritdoc />
        public void LoadReports()
        {
            // Grouping by name, ignoring case, keeps one report per name: the first row returned.
            // A null name maps to the empty key. For example, rows named "Usage" and "usage" leave
            // only the first, and lookups by either spelling find it.
            var loaded = db.Report.AsNoTracking().ToList().GroupBy(r => r.Name ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            // The database read above runs outside the lock, so other threads wait only for the
            // swap.
            lock (Gate)
            {
                reports = loaded;
            }
        }

        /// <inheritdoc />
        public void LoadReportTemplates()
        {
            // Templates are keyed by Id, which GenerateReport matches against a report's
            // Generator.
            var loaded = db.ReportTemplate.AsNoTracking().ToDictionary(t => t.Id);
            lock (Gate)
            {
                templates = loaded;
            }
        }

        /// <inheritdoc />
        public List<string> GetNotifications()
        {
            // The names come from the cache keys, so names that differ only in case appear once.
            // They are sorted ignoring case.
            return Reports().Keys.Where(IsNotification).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <inheritdoc />
        public List<string> GetNotificationDetails(string notificationName)
        {
            var report = GetReport(notificationName);
            // A null field concatenates as empty text; for example, a null Subject yields
            // "Subject=".
            return new List<string> { "MailTo=" + report.MailTo, "MailFrom=" + report.MailFrom, "Subject=" + report.Subject };
        }

        /// <inheritdoc />
        public void SetNotificationDetails(string notificationName, Dictionary<string, string> details)
        {
            // Only keys present in details are changed, and a key present with a null value sets
            // the field to null. The keys are matched with the comparer of the dictionary the
            // caller passes in.
            Update(notificationName, report =>
            {
                if (details.TryGetValue("MailTo", out var mailTo))
                {
                    report.MailTo = mailTo;
                }

                if (details.TryGetValue("MailFrom", out var mailFrom))
                {
                    report.MailFrom = mailFrom;
                }

                if (details.TryGetValue("Subject", out var subject))
                {
                    report.Subject = subject;
                }
            });
        }

        /// <inheritdoc />
        public string GetReportMailToAddress(string reportName)
        {
            return GetReport(reportName).MailTo;
        }

        /// <inheritdoc />
        public void SetReportMailToAddress(string reportName, string mailTo)
        {
            // Update finds the row with a database query by name, not through the case-insensitive
            // cache, so the match follows the database's comparison.
            Update(reportName, report => report.MailTo = mailTo);
        }

        /// <inheritdoc />
        public Dictionary<string, List<string>> GetEnterpriseReports(bool admin)
        {
            // Notifications are excluded, and Admin reports are left out unless admin is true.
            // Reports with a null category are grouped under the empty-string key, and each list
            // is sorted ignoring case.
            return Reports().Values.Where(r => !IsNotification(r.Name) && (admin || !r.Admin))
                .GroupBy(r => r.Category ?? string.Empty)
                .ToDictionary(g => g.Key, g => g.Select(r => r.Name).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList());
        }

        /// <inheritdoc />
        public string GetReportContentType(string reportName)
        {
            // Every report is produced as the UTF-8 HTML that GenerateReport builds, so the type
            // is the same for every name.
            return "text/html; charset=utf-8";
        }

        /// <inheritdoc />
        public string GenerateReport(CallContext callContext, string reportName, Dictionary<string, string> parameters, CancellationToken cancellationToken)
        {
            var report = GetReport(reportName);
            // A null call context counts as a non-admin caller.
            if (report.Admin && (callContext == null || !callContext.Admin))
            {
                throw new InvalidOperationException("The report " + reportName + " is for administrators only");
            }

            ReportTemplates template;
            lock (Gate)
            {
                // After a reset, the templates are reloaded here while Gate is held.
                if (templates == null)
                {
                    templates = db.ReportTemplate.AsNoTracking().ToDictionary(t => t.Id);
                }

                // A missing template, or one with a blank query, ends in the ArgumentException
                // below.
                templates.TryGetValue(report.Generator, out template);
            }

            if (template == null || string.IsNullOrWhiteSpace(template.Query))
            {
                throw new ArgumentException("The report " + reportName + " has no query (ReportTemplate " + report.Generator + ")");
            }

            var html = new StringBuilder();
            // The report name is HTML-encoded both in the title and in the heading.
            html.Append("<html><head><title>").Append(WebUtility.HtmlEncode(report.Name)).Append("</title></head><body><h1>")
                .Append(WebUtility.HtmlEncode(report.Name)).Append("</h1><table>");
            var connection = db.Database.Connection;
            // The connection is opened only if it was closed, and the finally block closes it only
            // in that case. A connection the context already had open is left open.
            bool opened = connection.State != System.Data.ConnectionState.Open;
            if (opened)
            {
                connection.Open();
            }

            try
            {
                using (DbCommand command = connection.CreateCommand())
                {
                    command.CommandText = template.Query;
                    foreach (var parameter in parameters ?? new Dictionary<string, string>())
                    {
                        // Only the values that the query names are handed to it.
                        if (template.Query.IndexOf("@" + parameter.Key, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            // The check above is a substring search, so a key "From" also matches
                            // a query that names only @FromDate, and that parameter is then added.
                            var dbParameter = command.CreateParameter();
                            dbParameter.ParameterName = "@" + parameter.Key;
                            // Values are bound as strings; any conversion to the column type is
                            // left to the database provider.
                            dbParameter.Value = parameter.Value;
                            command.Parameters.Add(dbParameter);
                        }
                    }

                    using (var reader = command.ExecuteReader())
                    {
                        html.Append("<tr>");
                        // The header row is written from the column names before any data row, so
                        // an empty result still yields a table with headings.
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            html.Append("<th>").Append(WebUtility.HtmlEncode(reader.GetName(i))).Append("</th>");
                        }

                        html.Append("</tr>");
                        // Cancellation is checked before each row. A cancelled token ends the
                        // table early without throwing, and the rows read so far are returned.
                        while (!cancellationToken.IsCancellationRequested && reader.Read())
                        {
                            html.Append("<tr>");
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                // The invariant culture keeps numbers and dates independent of the
                                // server's culture. A DBNull value becomes an empty cell.
                                html.Append("<td>").Append(WebUtility.HtmlEncode(Convert.ToString(reader.GetValue(i), System.Globalization.CultureInfo.InvariantCulture))).Append("</td>");
                            }

                            html.Append("</tr>");
                        }
                    }
                }
            }
            finally
            {
                if (opened)
                {
                    connection.Close();
                }
            }

            return html.Append("</table></body></html>").ToString();
        }

        /// <inheritdoc />
        public void MailNotification(CallContext callContext, string reportName, bool throwOnError, Dictionary<string, string> variables)
        {
            try
            {
                var report = GetReport(reportName);
                // Checked before generating, so no query runs when there is no address to send to.
                if (string.IsNullOrWhiteSpace(report.MailTo))
                {
                    throw new InvalidOperationException("The report " + reportName + " has no address to mail it to");
                }

                var body = GenerateReport(callContext, reportName, variables, CancellationToken.None);
                smtpHelper.SendMailAsync(report.MailTo, string.IsNullOrEmpty(report.Subject) ? report.Name : report.Subject, body).GetAwaiter().GetResult();
                // Update also resets the cache, so the next read sees the new LastSent.
                Update(reportName, r => r.LastSent = DateTime.UtcNow);
            }
            catch (Exception e)
            {
                // Every failure is logged. When throwOnError is false, the caller gets no error at
                // all.
                logger.Error(e, "Could not mail the report {0}: {1}", reportName, e.Message);
                if (throwOnError)
                {
                    throw;
                }
            }
        }

        private static bool IsNotification(string name)
        {
            // The prefix is compared ignoring case, and a null name is never a notification.
            return name != null && name.StartsWith(ReportConstants.NotificationPrefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the cached reports and loads them on first use. The database read in LoadReports
        /// happens outside Gate.
        /// </summary>
        private Dictionary<string, Reports> Reports()
        {
            lock (Gate)
            {
                if (reports != null)
                {
                    return reports;
                }
            }

            LoadReports();
            lock (Gate)
            {
                return reports;
            }
        }

        private Reports GetReport(string reportName)
        {
            // A null name throws the same ArgumentException as an unknown one, instead of the
            // dictionary's own exception.
            if (reportName == null || !Reports().TryGetValue(reportName, out var report))
            {
                throw new ArgumentException("There is no report " + reportName);
            }

            return report;
        }

        private void Update(string reportName, Action<Reports> change)
        {
            // The row is tracked, so SaveChanges writes the change, and UpdatedOn is stamped on
            // every update.
            var report = db.Report.FirstOrDefault(r => r.Name == reportName) ?? throw new ArgumentException("There is no report " + reportName);
            change(report);
            report.UpdatedOn = DateTime.UtcNow;
            db.SaveChanges();
            // Clears both caches, so cached reports and templates are read again from the
            // database.
            ResetLastScan();
        }
    }
}
