using System;
using Garmevan.StoragePlatform.AccountServer.Models;
using NLog;

namespace Garmevan.StoragePlatform.AccountServer.Models
{
    /// <summary>
    /// Represents a scheduled report used in OmniReporter
    /// </summary>
    public class ReportSchedules
    {

        /// <summary>Gets/sets Primary key of record</summary>
        public int Id { get; set; }
    
        /// <summary>Gets/sets Visible to user if no job callback specified</summary>
        public string Guid { get; set; }

        /// <summary>
        /// Gets/sets If not set, shows 'Download' as alternative to Edit, Force, Pause and Delete in OmniReporter Scheduled Reports
        /// </summary>        
        public string Name { get; set; }

        /// <summary>
        /// Gets/sets If not set, shows HTML Path as description in OmniReporter Scheduled Reports
        /// </summary>        
        public string Description { get; set; }

        /// <summary>
        /// Gets/sets Trigger for PDF on server, but delivery=download will attempt to stream one instead
        /// </summary>        
        public Nullable<System.DateTime> NextRunDate { get; set; }

        /// <summary>Gets/sets Last Run Date changes with each backup</summary>
        public Nullable<System.DateTime> LastRunDate { get; set; }

        /// <summary>Gets/sets Typically just date, size and count</summary>
        public string LastResult { get; set; }

        /// <summary>
        /// Gets/sets Parameters associated with report definition
        /// <para>e.g. DateRange can be 'LastComplete','TheseDay','ThisWeek','LastSeven','ThisMonth' or 'Today' - will be Dim Start on data source when generating report</para>
        /// </summary>        
        public string Params { get; set; }

        /// <summary>
        /// Gets/sets These plain text configuration values are used by Reporter.Scheduler when generating report
        /// </summary>        
        public string Schedule { get; set; }

        /// <summary>
        /// Gets/sets Is robust text
        /// <para>Email or Download</para>
        /// <para>Email with To and Subject</para>
        /// </summary>        
        public string Delivery { get; set; }

        /// <summary>Gets/sets Name of user that scheduled the report</summary>
        public string CreatedBy { get; set; }

        /// <summary>
        /// Gets/sets allows reports to be scheduled by authority - ultimatley for bureau users making reports on behalf of their customers
        /// Reports.ngc GetInt("ReportId")
        /// </summary>        
        public string CreatedOn { get; set; }

        /// <summary>Gets/sets The date that the record was last modified</summary>
        public Nullable<System.DateTime> ModifiedOn { get; set; }

        /// <summary>Gets/sets Retrieves the userName which was used to modify the Report Schedule</summary>
        public string ModifiedBy { get; set; }

        /// <summary>Gets/sets Primary key of report which is the base for a schedule.</summary>
        public int ReportId { get; set; }
    }
}
