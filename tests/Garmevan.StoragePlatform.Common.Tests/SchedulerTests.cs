/*
 * Checks SPScheduler.GetNextSchedule for a daily schedule that ends on a date, with Now set by
 * hand instead of read from the clock.
 */
using System;
using Garmevan.StoragePlatform.CommonX;
using Xunit;

namespace Garmevan.StoragePlatform.Common.Tests
{
    /// <summary>The next run of a schedule (<see cref="SPScheduler"/>), as a report schedule's next run date is worked out.</summary>
    public class SchedulerTests
    {
        [Fact]
        public void EndByDateScheduleRunsOnTheEndDateAndNotAfterIt()
        {
            var schedule = new SPScheduler
            {
                Recurrance = SPScheduler.RecurranceType.Daily,
                StartDate = new DateTime(2024, 3, 1),
                StartTime = new TimeSpan(2, 30, 0),
                RecurranceEnd = SPScheduler.EndType.EndByDate,
                EndDate = new DateTime(2024, 3, 5),
                Now = new DateTime(2024, 3, 4, 3, 0, 0)
            };

            // At 03:00 the day before the end date, the next run is the end date at 02:30; at
            // 03:00 on the end date that run has passed, and DateTime.MinValue means none is left.
            Assert.Equal(new DateTime(2024, 3, 5, 2, 30, 0), schedule.GetNextSchedule());
            schedule.Now = new DateTime(2024, 3, 5, 3, 0, 0);
            Assert.Equal(DateTime.MinValue, schedule.GetNextSchedule());
        }
    }
}
