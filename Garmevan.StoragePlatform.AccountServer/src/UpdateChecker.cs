using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.Common;

using NLog;

namespace Garmevan.StoragePlatform.AccountServer
{
    /// <summary>
    /// Looks for updates: the console installers below the update search path (folder "console"), and platform releases
    /// through the licence server's check-in (which reports the release type, ASSettings.PlatformUpdateReleaseType).
    /// </summary>
    public class UpdateChecker : IUpdateChecker
    {
        /// <summary>The folder below the platform's update search path that holds the console installers.</summary>
        public const string ConsoleFolder = "console";

        /// <summary>The URL alias of the default console installer.</summary>
        public const string ConsoleInstallerAlias = "/console";

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly ILicenceManager licenceManager;

        public UpdateChecker(ILicenceManager licenceManager)
        {
            this.licenceManager = licenceManager;
        }

        /// <inheritdoc />
        public Task CheckForPlatformUpdateAsync()
        {
            if (!ASGlobals.Settings.PlatformUpdateEnabled)
            {
                throw new InvalidOperationException("Platform updates are disabled (PlatformUpdateEnabled)");
            }

            return Task.Run(() => licenceManager.CheckIn());
        }

        /// <inheritdoc />
        public string CheckForConsoleUpdate(string brandId)
        {
            var folder = Path.Combine(Globals.BaseSettings.SPUpdateSearchPath ?? ".", ConsoleFolder);
            if (!Directory.Exists(folder))
            {
                return null;
            }

            // The paths keep the update search path as their start: callers cut it off to make the web path.
            var installers = Directory.GetFiles(folder, "*", SearchOption.AllDirectories).ToList();
            var branded = string.IsNullOrEmpty(brandId) ? installers : installers.Where(f => Path.GetFileName(f).IndexOf(brandId, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            return (branded.Count > 0 ? branded : installers).OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
        }

        /// <inheritdoc />
        public void RegisterDefaultConsoleInstallerUrl()
        {
            var installer = CheckForConsoleUpdate(null);
            if (installer == null)
            {
                logger.Debug("No console installer below the update search path");
                return;
            }

            var relative = installer.Substring((Globals.BaseSettings.SPUpdateSearchPath ?? ".").Length).Replace('\\', '/');
            Globals.UrlAlias[ConsoleInstallerAlias] = "/updates" + (relative.StartsWith("/", StringComparison.Ordinal) ? relative : "/" + relative);
        }
    }
}
