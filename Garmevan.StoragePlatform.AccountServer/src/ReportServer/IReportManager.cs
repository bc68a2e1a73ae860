using System.Collections.Generic;
using System.Threading;

using Garmevan.StoragePlatform.Common;

namespace Garmevan.StoragePlatform.AccountServer.ReportServer
{
    /// <summary>
    /// The reports of the table Report: those a user may run (/report/name), and the notifications (reports named
    /// Smtp...) that are mailed to their MailTo addresses.
    /// </summary>
    public interface IReportManager
    {
        /// <summary>Forgets when the reports and templates were last read, so the next use reads them again.</summary>
        void ResetLastScan();

        /// <summary>Reads the reports.</summary>
        void LoadReports();

        /// <summary>Reads the report templates.</summary>
        void LoadReportTemplates();

        /// <summary>The names of the notifications.</summary>
        List<string> GetNotifications();

        /// <summary>The "name=value" details of the notification: MailTo, MailFrom and Subject.</summary>
        List<string> GetNotificationDetails(string notificationName);

        /// <summary>Sets the details of the notification (MailTo, MailFrom, Subject) that the values hold.</summary>
        void SetNotificationDetails(string notificationName, Dictionary<string, string> details);

        /// <summary>The address the report is mailed to; throws when there is no such report.</summary>
        string GetReportMailToAddress(string reportName);

        /// <summary>Sets the address the report is mailed to; throws when there is no such report.</summary>
        void SetReportMailToAddress(string reportName, string mailTo);

        /// <summary>The names of the reports the user may run, by category; admin-only reports only for an admin.</summary>
        Dictionary<string, List<string>> GetEnterpriseReports(bool admin);

        /// <summary>The content type of the report's output.</summary>
        string GetReportContentType(string reportName);

        /// <summary>
        /// Runs the report's query with the parameters and returns its output. Throws InvalidOperationException when
        /// the caller may not run it.
        /// </summary>
        string GenerateReport(CallContext callContext, string reportName, Dictionary<string, string> parameters, CancellationToken cancellationToken);

        /// <summary>Runs the report with the variables as its parameters and mails it to its MailTo address.</summary>
        void MailNotification(CallContext callContext, string reportName, bool throwOnError, Dictionary<string, string> variables);
            /// <summary>The report requests of the console (their XML).</summary>
        string[] GetReportRequests();

        /// <summary>Keeps a new report request (its XML names the report); returns its uid.</summary>
        string CreateReportRequest(string request);

        /// <summary>Changes the report request of the uid that the XML holds.</summary>
        void UpdateReportRequest(string request);

        /// <summary>Removes the report request.</summary>
        void DeleteReportRequest(string uid);

        /// <summary>Removes the report requests.</summary>
        void DeleteReportRequests(string[] uids);

        /// <summary>Runs the report of the request now and mails it to the request's address (else the report's).</summary>
        void DeliverEntepriseReport(string requestXml);
    }
}
