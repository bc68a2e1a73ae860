using System;
using System.Xml.Serialization;
using Garmevan.StoragePlatform.CommonX;
using Newtonsoft.Json;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.AccountServer.DataTransferObjects
{
    /// <summary>
    /// When a report schedule runs (api/report): the recurrence of the platform's scheduler, stored as XML in
    /// ReportSchedule.Schedule.
    /// </summary>
    public class dtoReportSchedule : SPScheduler
    {
        /// <summary>The schedule as stored in ReportSchedule.Schedule.</summary>
        [XmlIgnore]
        [JsonIgnore]
        public string ScheduleXml => Serialization.ToXml(this);

        /// <summary>The scheduler that works out the runs of this schedule.</summary>
        public SPScheduler GetLegacySchedule()
        {
            return this;
        }
    }

    /// <summary>The next run of a schedule as ReportSchedule.NextRunDate holds it.</summary>
    public static class SPSchedulerExtensions
    {
        /// <summary>The next run, or null when the schedule runs no more (the scheduler's MinValue).</summary>
        public static DateTime? GetNextRun(this SPScheduler schedule)
        {
            DateTime next = schedule.GetNextSchedule();
            return next == DateTime.MinValue ? null : next;
        }
    }
}
