using System.IO;
using System.Linq;

using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.Common;

using NLog;

using Renvinex.Utilities.Settings;

namespace Garmevan.StoragePlatform.AccountServer
{
    /// <summary>The account server's telemetry: the disk of its settings folder and the accounts of its
    /// database.</summary>
    public class ASTelemetryHelper : SPTelemetryHelper
    {
        protected override ILogger Logger { get; } = LogManager.GetCurrentClassLogger();

        /// <summary>The size and free space of the volume of the settings folder.</summary>
        public override void GetDiskSpace(out long total, out long free)
        {
            var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(SettingsManager.SettingsFolder)));

            total = drive.TotalSize;
            free = drive.AvailableFreeSpace;
            TrackDiskTelemetry(total, free);
        }

        /// <summary>The backup accounts that are not deleted.</summary>
        public override int GetAccounts()
        {
            using (var db = new StoragePlatformEntities())
            {
                return db.BackupAccount.Count(a => !a.Deleted);
            }
        }
    }
}
