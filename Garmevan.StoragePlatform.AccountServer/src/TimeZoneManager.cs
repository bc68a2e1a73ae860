using System;
using System.Collections.Generic;
using System.Linq;

using Garmevan.StoragePlatform.AccountServer.Interfaces;

using NodaTime;

namespace Garmevan.StoragePlatform.AccountServer
{
    /// <summary>The time zones of the IANA time zone database (NodaTime), which retention policies are checked against.</summary>
    public class TimeZoneManager : ITimeZoneManager
    {
        /// <inheritdoc />
        public IEnumerable<string> GetTimeZones()
        {
            return DateTimeZoneProviders.Tzdb.Ids.OrderBy(id => id, StringComparer.Ordinal).ToList();
        }
    }
}
