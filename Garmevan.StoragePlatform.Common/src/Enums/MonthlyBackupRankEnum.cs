/*
 * First to Fourth take 0 to 3, and Last follows them as 4.
 */
namespace Garmevan.StoragePlatform.Common.Enums
{
  public enum MonthlyBackupRankEnum
  {
    First = 0,
    Second = 1,
    Third = 2,
    Fourth = 3,
    Last = 4
  }
}
