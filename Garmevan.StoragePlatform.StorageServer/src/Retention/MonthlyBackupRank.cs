namespace Garmevan.StoragePlatform.StorageServer.Retention
{
    /// <summary>Which weekday of a month holds the monthly restore point (with MonthlyBackupRankDayOfWeek).</summary>
    public enum MonthlyBackupRank
    {
        First = 0,
        Second = 1,
        Third = 2,
        Fourth = 3,
        Last = 4
    }
}
