using System.Collections.Generic;

namespace Garmevan.StoragePlatform.AccountServer.Interfaces
{
    /// <summary>The time zones the account server knows.</summary>
    public interface ITimeZoneManager
    {
        /// <summary>The ids of the time zones of the IANA time zone database, sorted.</summary>
        IEnumerable<string> GetTimeZones();
    }
}
