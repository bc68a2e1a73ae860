/*
 * Months are numbered 1 to 12, like DateTime.Month, so an int from it casts straight to the
 * member. 0 names none.
 */
namespace Garmevan.StoragePlatform.Common.Enums
{
  public enum MonthsOfTheYearEnum
  {
    January = 1,
    February = 2,
    March = 3,
    April = 4,
    May = 5,
    June = 6,
    July = 7,
    August = 8,
    September = 9,
    October = 10,
    November = 11,
    December = 12
  }
}
