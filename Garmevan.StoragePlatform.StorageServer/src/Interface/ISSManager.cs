using EasyCaching.Core;
using Garmevan.StoragePlatform.Common.Interface;

namespace Garmevan.StoragePlatform.StorageServer.Interface
{
    /// <summary>The storage server's server manager: start, stop, timers and the settings caches.</summary>
    public interface ISSManager : ISPServerManager
    {
        /// <summary>Cache of the accounts' Settings.txt, by account GUID; null when no cache is set up.</summary>
        IEasyCachingProvider AccountSettingsCache { get; }

        /// <summary>Cache of the accounts' LocalSettings.txt, by account GUID; null when no cache is set up.</summary>
        IEasyCachingProvider LocalSettingsCache { get; }
    }
}
