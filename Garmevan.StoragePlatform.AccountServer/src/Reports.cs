using System;
using System.Collections.Generic;
using Garmevan.StoragePlatform.AccountServer.Models;
using NLog;

namespace Garmevan.StoragePlatform.AccountServer.Models
{
    /// <summary>
    /// Represents a vision report used in OmniReporter
    /// </summary>
    public class Reports
    {
        /// <summary>Initialized a new instance of the <see cref="Reports"/> class.</summary>
        public Reports()
        {
            // Starts empty, so schedules can be added to a new report before it is saved.
            this.ReportSchedules = new HashSet<ReportSchedules>();
        }

        /// <summary>Gets/sets primary key for determining which report files are available for the user</summary>
        public int Id { get; set; }
    
        /// <summary>Gets/sets name of report shown to users in console</summary>
        public string Name { get; set; }
    
        /// <summary>Gets/sets description of report</summary>
        public string Description { get; set; }
    
        /// <summary>Gets/sets Pointer to Generator table - Table, LineChart and BarChart.</summary>
        public int TypeId { get; set; }
    
        /// <summary>
        /// Gets/sets Category can be used to group reports by sources
        /// <para>e.g. Legacy, Admin, Users and Data Explorer</para>
        /// </summary>        
        public string Category { get; set; }
    
        /// <summary>
        /// Gets/sets Whether the report is to be shown to end users
        /// <para>True - report is shown to admin users only</para>
        /// </summary>        
        public bool Admin { get; set; }
    
        /// <summary>Gets/sets Time that report was last sent to a user</summary>
        public Nullable<System.DateTime> LastSent { get; set; }
    
        /// <summary>Gets/sets Recipient of report by email</summary>
        public string MailTo { get; set; }
    
        /// <summary>Gets/sets Email sender for report by email</summary>
        public string MailFrom { get; set; }
    
        /// <summary>Gets/sets Subject of email sent for this report</summary>
        public string Subject { get; set; }
    
        /// <summary>
        /// Gets/sets Configuration is Robust Text Versioned Configuration
        /// <para>e.g. Tasks select enums indicate weather to show half hours, daily , weekly monthly or yearly rollups</para>
        /// <para>e.g. Email address of sender, message type, etc</para>
        /// </summary>        
        public string Configuration { get; set; }
    
        /// <summary>
        /// Gets/sets Report Generator to use. Pointer to key in ReportsCache
        /// <para>e.g. backup.accounts.cs, but with desitiation set in the generator's config file</para>
        /// </summary>        
        public int Generator { get; set; }
    
        /// <summary>
        /// Gets/sets HTML Template of report
        /// <para>e.g. Report, Chart Options and ReportPage</para>
        /// </summary>        
        public string Template { get; set; }
    
        /// <summary>Gets/sets Date that the report was last updated</summary>
        public Nullable<System.DateTime> UpdatedOn { get; set; }

        /// <summary>
        /// Schedules built on this report, each linked back through ReportSchedules.ReportId;
        /// loaded lazily because the property is virtual.
        /// </summary>
        public virtual ICollection<ReportSchedules> ReportSchedules { get; set; }
    }
}
