// Stand-in for the EasyCaching in-memory provider package (not served by any registry), written from
// its caller in StorageServerProtocol (SSCommsManagerServicesExtensions): the options of a named in-memory cache.
using EasyCaching.Core.Configurations;

namespace EasyCaching.InMemory
{
    /// <summary>Options of one named in-memory cache; MaxRdSecond and CacheNulls come from the base.</summary>
    public class InMemoryOptions : BaseProviderOptions
    {
        public InMemoryCachingOptions DBConfig { get; set; } = new InMemoryCachingOptions();
    }

    /// <summary>Settings of the in-memory store.</summary>
    public class InMemoryCachingOptions
    {
        /// <summary>Seconds between scans that drop expired entries.</summary>
        public int ExpirationScanFrequency { get; set; } = 60;
    }
}
