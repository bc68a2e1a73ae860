/*
 * Holds a report's definition, template and mail addresses. LastSent and UpdatedOn are nullable,
 * so they may carry no time at all.
 */
using System;
using Garmevan.StoragePlatform.AccountServer.DataAccess.Enums;

namespace Garmevan.StoragePlatform.AccountServer.DataTransferObjects
{
    /// <summary>A report (api/report/reports).</summary>
    public class dtoReport
    {
        public int Id { get; set; }
        public bool Admin { get; set; }
        public string Category { get; set; }
        public string Configuration { get; set; }
        public string Description { get; set; }
        public int Generator { get; set; }
        public DateTime? LastSent { get; set; }
        public string MailFrom { get; set; }
        public string MailTo { get; set; }
        public string Name { get; set; }
        public string Template { get; set; }
        /// <summary>
        /// Type is the Report enum, while Generator is kept as a plain int.
        /// </summary>
        public Report Type { get; set; }
        public DateTime? UpdatedOn { get; set; }
    }
}
