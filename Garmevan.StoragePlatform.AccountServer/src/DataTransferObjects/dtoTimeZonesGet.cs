using System.Collections.Generic;

namespace Garmevan.StoragePlatform.AccountServer.DataTransferObjects
{
    /// <summary>The time zones a retention policy may name.</summary>
    public class dtoTimeZonesGet
    {
        /// <summary>The ids of the time zones (IANA time zone database).</summary>
        public IEnumerable<string> TimeZones { get; set; }
    }
}
