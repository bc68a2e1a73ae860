using System.Threading.Tasks;

namespace Garmevan.StoragePlatform.AccountServer.Interfaces
{
    /// <summary>Looks for updates of the platform and of the console.</summary>
    public interface IUpdateChecker
    {
        /// <summary>Asks the update server for a newer platform release ("Check for new updates on the UpdateServer").</summary>
        Task CheckForPlatformUpdateAsync();

        /// <summary>The local path (below the update search path) of the newest console installer of the brand; null when there is none.</summary>
        string CheckForConsoleUpdate(string brandId);

        /// <summary>Registers the URL alias of the default console installer (with the other URL aliases at start).</summary>
        void RegisterDefaultConsoleInstallerUrl();
    }
}
