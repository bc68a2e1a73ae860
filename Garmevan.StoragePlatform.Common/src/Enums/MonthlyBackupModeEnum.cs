/*
 * Monthly mode: Rank is 0 and so the default, Day is 1.
 */
namespace Garmevan.StoragePlatform.Common.Enums
{
  public enum MonthlyBackupModeEnum
  {
    Rank = 0,
    Day = 1
  }
}
