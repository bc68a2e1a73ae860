using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Renvinex.Utilities;

#pragma warning disable CA1819
#pragma warning disable CA2225 // Operator overloads have named alternates

namespace Garmevan.StoragePlatform.CommonX
{
   /// <summary>
   /// Storage Platform sceduler class which supports Windows sceduling type recurrence
   /// </summary>
   [Serializable]
   public class SPScheduler
   {
      #region Public Enums
      /// <summary>
      /// The recurrence type
      /// </summary>
      public enum RecurranceType
      {
         /// <summary>
         /// Occurs once only and is the default type. The StartDate and StartTime give the datetime of the single occurance
         /// </summary>
         Once,

         /// <summary>
         /// Can occur hourly as defined within a day StartTime and EndTime.
         /// </summary>
         Hourly,

         /// <summary>
         /// Can occur daily at & within a day defined between a StartTime and EndTime ..
         /// </summary>
         Daily,

         /// <summary>
         /// Can occur on one or more days of the week
         /// </summary>
         Weekly,

         /// <summary>
         /// Can occur once per month on the 1st of the month, the last day of the month or any number of days of the month .
         /// </summary>
         Monthly,

         /// <summary>
         /// Can occur once per year on the start date or anuversery of the start date
         /// </summary>
         Yearly
      }

      /// <summary>
      /// The daily type
      /// </summary>
      public enum DailyType
      {
         /// <summary>
         /// Occurs every day
         /// </summary>
         Daily,

         /// <summary>
         /// Occurs on any day except sat & sun
         /// </summary>
         Weekdays,

         /// <summary>
         /// Occurs only on sat & sun
         /// </summary>
         WeekEnds
      }

      /// <summary>
      /// The end type
      /// </summary>
      public enum EndType
      {
         /// <summary>
         /// Occurs only every in reccurance until its made disabled either by the administrator  or the software
         /// </summary>
         NoEnd,

         /// <summary>
         /// Occurs only a certain number occurances has been reached.
         /// </summary>
         EndAfter,

         /// <summary>
         /// Occurs untill a certain date has been reached.
         /// </summary>
         EndByDate
      }


      /// <summary>
      /// The monthly type
      /// </summary>
      public enum MonthlyType
      {
         /// <summary>
         /// Always defaults to first day of the month
         /// </summary>
         FirstDay,

         /// <summary>
         /// User is allowed to select any number of week day and day of the month
         /// </summary>
         SelectedDays,

         /// <summary>
         /// Last day of the month
         /// </summary>
         LastDay
      }

      /// <summary>
      /// Used to compare values returned by a connector
      /// </summary>
      public enum Comparison
      {
         /// <summary>
         /// The equals
         /// </summary>
         Equals,

         /// <summary>
         /// The not equals
         /// </summary>
         NotEquals,

         /// <summary>
         /// The greater than
         /// </summary>
         GreaterThan,

         /// <summary>
         /// The greater or equals
         /// </summary>
         GreaterOrEquals,

         /// <summary>
         /// The less than
         /// </summary>
         LessThan,

         /// <summary>
         /// The less or equals
         /// </summary>
         LessOrEquals
      }
      #endregion

      #region Private Fields
      private DateTime endDate;
      private List<int> monthDays;
      private List<int> weekDays;

      private DateTime startDate;
      #endregion

      #region Public Properties

      /// <summary>
      /// Gets or sets the recurrance.
      /// </summary>
      /// <value>The recurrance.</value>
      public RecurranceType Recurrance { get; set; }

      /// <summary>
      /// Gets or sets the recurrance end.
      /// </summary>
      /// <value>The recurrence end.</value>
      public EndType RecurranceEnd { get; set; }

      /// <summary>
      /// Gets or sets the daily.
      /// </summary>
      /// <value>The daily.</value>
      public DailyType Daily { get; set; }

      /// <summary>
      /// Gets or sets the monthly.
      /// </summary>
      /// <value>The monthly.</value>
      public MonthlyType Monthly { get; set; }

      /// <summary>
      /// Gets or sets the start date.
      /// </summary>
      /// <value>The start date.</value>
      public DateTime StartDate {
         get {
            return startDate;
         }
         set {
            // Only the date is kept; the time of day comes from StartTime.
            startDate = value.Date;
         }
      }

      /// <summary>
      /// Gets or sets the start time.
      /// </summary>
      /// <value>The start time.</value>
      [XmlIgnore]
      public TimeSpan StartTime { get; set; }

      /// <summary>
      /// Gets or sets the start time ticks.
      /// </summary>
      /// <value>The start time ticks.</value>
      public long StartTimeTicks {
         get {
            return StartTime.Ticks;
         }
         set {
            // Ticks are what gets serialised, because the TimeSpan property is excluded from XML.
            StartTime = new TimeSpan(value);
         }
      }

      /// <summary>
      /// Gets or sets the end time.
      /// </summary>
      /// <value>The end time.</value>
      [XmlIgnore]
      public TimeSpan EndTime { get; set; }

      /// <summary>
      /// Gets or sets the end time ticks.
      /// </summary>
      /// <value>The end time ticks.</value>
      public long EndTimeTicks {
         get {
            return EndTime.Ticks;
         }
         set {
            // This is the serialised form of EndTime, for the same reason.
            EndTime = new TimeSpan(value);
         }
      }

      /// <summary>
      /// Gets or sets the end after.
      /// </summary>
      /// <value>The end after.</value>
      public int EndAfter { get; set; }

      /// <summary>
      /// Gets or sets the occurrences.
      /// </summary>
      /// <value>The occurrences.</value>
      public int Occurrences { get; set; }

      /// <summary>
      /// Gets or sets the end date.
      /// </summary>
      /// <value>The end date.</value>
      public DateTime EndDate {
         get {
            return endDate;
         }
         set {
            // Only the date is kept, which the end-by-date check above relies on.
            endDate = value.Date;
         }
      }

      /// <summary>
      /// Gets or sets the week days.
      /// </summary>
      /// <value>The week days.</value>
      public List<int> WeekDays {
         get {
            return weekDays;
         }
         set {
            // A null list is accepted and stored; Weekly then treats it as every day.
            if (value != null) {
               foreach (int day in value) {
                  // Only DayOfWeek values 0 to 6 are allowed. One bad entry rejects the whole list
                  // and keeps the old one.
                  if ((day < 0) || (day > 6))
                     throw new Exception(Common.Properties.Resources.Scheduler_WeekDays_Invalid_day_of_week_must_be_between_0_and_6);
               }
            }

            weekDays = value;
         }
      }

      /// <summary>
      /// Gets or sets the month days.
      /// </summary>
      /// <value>The month days.</value>
      public List<int> MonthDays {
         get {
            return monthDays;
         }
         set {
            if (value != null) {
               foreach (int day in value) {
                  // Any day from 1 to 31 is accepted here, even when a given month is shorter.
                  if ((day < 1) || (day > 31))
                     throw new Exception(Common.Properties.Resources.Scheduler_WeekDays_Invalid_day_of_week_must_be_between_1_and_31);
               }
            }

            monthDays = value;
         }
      }

      /// <summary>
      /// Gets or sets the check comparison.
      /// </summary>
      /// <value>The check comparison.</value>
      public Comparison CheckComparison { get; set; }

      /// <summary>
      /// Gets or sets the comparison value.
      /// </summary>
      /// <value>The comparison value.</value>
      public int ComparisonValue { get; set; }

      /// <summary>
      /// Gets or sets the check value.
      /// </summary>
      /// <value>The check value.</value>
      [XmlIgnore]
      public int CheckValue { get; set; }

      /// <summary>
      /// Gets or sets the now.
      /// </summary>
      /// <value>The now.</value>
      [XmlIgnore]
      public DateTime? Now { get; set; }
      #endregion

      #region Public Methods
      /// <summary>
      /// Gets the next occurrence.
      /// </summary>
      /// <returns>DateTime.</returns>
      public DateTime GetNextSchedule()
      {
         // A null Now takes the current UTC time, while a set Now lets callers fix the clock so
         // results can be repeated.
         var now = Now == null ? DateTime.UtcNow : Now.Value;
         // StartDate is truncated to midnight by its setter, so this is the first run time: for
         // example 2024-03-04 plus 02:30 gives 02:30 on that date.
         DateTime today = StartDate + StartTime; // Time of when this Schedule started
         // MinValue means no further run; callers and the occurrence count below both test for it.
         var nextSchedule = DateTime.MinValue; // Default to not run

         switch (Recurrance)
         {
            case RecurranceType.Once:
                  // A one-off schedule whose time has passed never runs again.
                  if (today > now)
                     nextSchedule = today;
               break;

            case RecurranceType.Hourly:
               // Before the first run the start time itself is returned; afterwards the next whole
               // hour is clamped into the StartTime to EndTime window.
               if (now >= today) {
                  nextSchedule = Dates.GetNextHourDate(now);
                  // Only the hour part of StartTime is used here, so a start of 02:30 moves an
                  // early result to 02:00, not 02:30.
                  if (nextSchedule.Hour < StartTime.Hours)
                     nextSchedule = nextSchedule.AddHours(StartTime.Hours - nextSchedule.Hour);
                  else if (nextSchedule > (nextSchedule.Date + EndTime)) {
                     // Past the window's end the run moves to StartTime on the next day.
                     nextSchedule = (nextSchedule.Date + new TimeSpan(1, 0, 0, 0)) + StartTime;
                  }
               }
               else
                  nextSchedule = today;
               break;

            case RecurranceType.Daily:
               // Once started, the next run is always tomorrow at StartTime, even when today's
               // StartTime is still ahead.
               if (now >= today)
                  nextSchedule = (now.Date + StartTime).AddDays(1);
               else
                  nextSchedule = today;

               switch (Daily)
               {
                  case DailyType.Weekdays:
                     // Each loop ends within two days, because a run of weekend days or weekdays
                     // is never longer than five.
                     while (nextSchedule.IsWeekend())
                        nextSchedule = nextSchedule.AddDays(1);
                     break;
                  case DailyType.WeekEnds:
                     while (nextSchedule.IsWeekDay())
                        nextSchedule = nextSchedule.AddDays(1);
                     break;
               }
               break;

            case RecurranceType.Weekly:
               // Like Daily, this counts from tomorrow and then skips to the first day listed in
               // WeekDays.
               if (now >= today)
                  nextSchedule = (now.Date + StartTime).AddDays(1);
               else
                  nextSchedule = today;

               // A null or empty WeekDays turns this into a daily schedule; without this check the
               // loop below would never end.
               if (WeekDays != null && WeekDays.Count > 0)
               {
                  // WeekDays holds DayOfWeek numbers, 0 for Sunday to 6 for Saturday, and its
                  // setter enforces that range.
                  while (!WeekDays.Contains((int)nextSchedule.DayOfWeek))
                  {
                     nextSchedule = nextSchedule.AddDays(1);
                  }
               }
               break;

            case RecurranceType.Monthly:
               // Here the test is strict, unlike the other types, so when now equals the start
               // time the start time is returned again.
               if (now > today)
               {
                  nextSchedule = (now.Date + StartTime).AddMonths(1);

                  switch (Monthly)
                  {
                     case MonthlyType.FirstDay:
                        // This keeps the month reached by AddMonths(1) and moves to its first day
                        // at StartTime.
                        nextSchedule = nextSchedule.FirstDayOfMonth() + StartTime;
                        if (nextSchedule < now)
                           nextSchedule = nextSchedule.AddMonths(1);
                        break;

                     case MonthlyType.LastDay:
                        // Before the current month's last day, this month's last day is used;
                        // otherwise it is the last day of next month.
                        if (now.Day != now.LastDayOfMonth().Day)
                           nextSchedule = now.LastDayOfMonth() + StartTime;
                        else
                           nextSchedule = nextSchedule.LastDayOfMonth() + StartTime;
                        break;

                     case MonthlyType.SelectedDays:
                        // The month computed above is dropped; the search for a listed day of the
                        // month begins again from tomorrow.
                        nextSchedule = (now.Date + StartTime).AddDays(1);
                        // Without the emptiness check, a null or empty MonthDays would make the
                        // loop below run forever. With days such as 31, months that lack them are
                        // skipped.
                        if (MonthDays != null && MonthDays.Count > 0)
                        {
                           while (!MonthDays.Contains(nextSchedule.Day))
                           {
                              nextSchedule = nextSchedule.AddDays(1);
                           }
                        }
                        break;
                  }
               }
               else
                  nextSchedule = today;
               break;

            case RecurranceType.Yearly:
               // AddYears moves 29 February to 28 February in a year that is not a leap year.
               if (now >= today)
                  nextSchedule = (now.Date + StartTime).AddYears(1);
               else
                  nextSchedule = today;
               break;
         }

         switch (RecurranceEnd)
         {
            case EndType.EndAfter:
               // With EndAfter set to 3 and Occurrences at 3, no run is returned. Occurrences is
               // only raised by this method.
               if (Occurrences >= EndAfter)
                  nextSchedule = DateTime.MinValue;
               break;

            case EndType.EndByDate:
               // EndDate holds midnight, so the run's date is compared to let any run on the end
               // date itself through.
               if (nextSchedule.Date > EndDate)
                  nextSchedule = DateTime.MinValue;
               break;
         }

         // Each call that finds a run counts it, so calling this twice for the same slot uses up
         // two occurrences.
         if (nextSchedule > DateTime.MinValue)
            Occurrences++;

         return nextSchedule;
      }
      #endregion
   }
}
