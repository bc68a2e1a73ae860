using System;

namespace Garmevan.StoragePlatform.Indexing
{
    /// <summary>
    /// A restore point as the storage server's retention engine sees it: it reads the date, time
    /// zone and rollup state, and writes back whether the point is kept (Retain), is to move to
    /// HSM (ToHsm) and which kept point it is to be patched against (ToPatchAgainst).
    /// </summary>
    public interface IRestorePoint
    {
        string IanaTimeZoneId { get; set; }
        DateTime Date { get; set; }
        bool IsRollup { get; set; }
        DateTime? PatchedAgainst { get; set; }
        bool Retain { get; set; }
        DateTime? ToPatchAgainst { get; set; }
        bool ToHsm { get; set; }
    }
}
