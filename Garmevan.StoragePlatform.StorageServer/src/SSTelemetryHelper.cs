/*
 * Reports storage-server disk usage and account counts for telemetry. GetDiskSpace checks the
 * drive holding the settings folder and then each configured storage volume, summing the volume
 * sizes and passing the totals to TrackDiskTelemetry. Usage warnings for all of these drives share
 * one 30-minute throttle through LastDiskSpaceWarning. GetAccounts counts GUID-named folders on
 * the volumes. GetDataStorageStatus wraps GetDiskSpace together with the upgrade folder list and
 * the minimum free space setting in bytes.
 */
using System;
using System.IO;
using System.Linq;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.StorageServer.Properties;
using Garmevan.StoragePlatform.StorageServer.Structs;
using NLog;
using Renvinex.Utilities;
using Renvinex.Utilities.FileSystem;
using Renvinex.Utilities.Settings;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.StorageServer
{
    public class SSTelemetryHelper : SPTelemetryHelper, ISSTelemetryHelper
    {
        protected override ILogger Logger { get; } = LogManager.GetCurrentClassLogger();

        public override void GetDiskSpace(out long total, out long free)
        {
            var warn = false;
            // One timestamp is taken so every throttle check in this pass and the stored
            // LastDiskSpaceWarning use the same moment.
            var date = DateTime.UtcNow;

            // The system drive is checked only for a warning; its sizes reach the totals only
            // through a storage volume that lies on it.
            var primary = Storage.GetDriveInfo(SettingsManager.SettingsFolder);
            if (primary == null)
            {
                throw new ApplicationException("Could not get drive information for {0}".FormatWith(SettingsManager.SettingsFolder));
            }

            // This is the percentage used: with 100 GB total and 20 GB
            // available it is 100 - 20 = 80. A zero TotalSize would make the float division
            // non-finite before the cast.
            var usedPercent = (int)(100f - 100f * primary.AvailableFreeSpace / primary.TotalSize);
            var primaryRoot = Path.GetPathRoot(SettingsManager.SettingsFolder);

            // Warns only above the configured percentage, and at most once per 30 minutes, because
            // the primary and data volume checks share the same stamp.
            if (usedPercent > SSGlobals.Settings.DiskPercentFullWarning && date - LastDiskSpaceWarning >= TimeSpan.FromMinutes(30))
            {
                Logger.Warn(Resources.Disk_space_on_system_volume_x_is_y_full, primaryRoot, usedPercent, (primary.TotalSize - primary.AvailableFreeSpace).ToSizeString(true, RoundingType.None), primary.TotalSize.ToSizeString(true, RoundingType.None), primary.AvailableFreeSpace.ToSizeString(true, RoundingType.None));
                warn = true;
            }

            // The totals start at zero, so with no volumes, or none with readable drive info, the
            // method reports 0 total and 0 free.
            free = 0;
            total = 0;

            foreach (var volume in SSGlobals.Settings.StorageVolumes)
            {
                // Get the volume disk space information.
                var volumeDrive = Storage.GetDriveInfo(volume);
                if (volumeDrive == null)
                {
                    // It's dangerous to return fake info, so log it and move on
                    Logger.Debug($"Could not get drive info for volume {volume}");
                    continue;
                }

                // Sizes are added before the root check, so a volume on the system drive still
                // counts toward the totals.
                free += volumeDrive.AvailableFreeSpace;
                total += volumeDrive.TotalSize;

                var volumeRoot = Path.GetPathRoot(volume);
                // The system drive was already checked above, so it is not warned about a second
                // time.
                if (primaryRoot.Equals(volumeRoot))
                {
                    continue;
                }

                // The int cast truncates, so 85.9% becomes 85, which does not exceed a threshold
                // of 85.
                usedPercent = (int)(100f - 100f * volumeDrive.AvailableFreeSpace / volumeDrive.TotalSize);
                if (usedPercent > SSGlobals.Settings.DiskPercentFullWarning && date - LastDiskSpaceWarning >= TimeSpan.FromMinutes(30))
                {
                    Logger.Warn(Resources.Disk_space_on_data_volume_x_is_y_full, volumeRoot, usedPercent, (volumeDrive.TotalSize - volumeDrive.AvailableFreeSpace).ToSizeString(true, RoundingType.None), volumeDrive.TotalSize.ToSizeString(true, RoundingType.None), volumeDrive.AvailableFreeSpace.ToSizeString(true, RoundingType.None));
                    warn = true;
                }
            }

            TrackDiskTelemetry(total, free);

            // The stamp moves only after a warning was logged and only after the loop, so every
            // volume over the limit in this pass still gets its own warning.
            if (warn)
            {
                LastDiskSpaceWarning = date;
            }
        }

        public override int GetAccounts()
        {
            var result = 0;

            foreach (var volume in SSGlobals.Settings.StorageVolumes)
            {
                // Only top-level folders whose names parse as a GUID are counted as accounts;
                // other folders are ignored.
                result += Storage.FileSystem.GetEntries(volume, ReturnDirectories.Only, SearchOption.TopDirectoryOnly, file => file.IsDirectory && file.Name.IsGuid()).Count();
            }

            return result;
        }

        public DataStorageStatus GetDataStorageStatus()
        {
            // This call also logs any disk warnings and records disk telemetry.
            GetDiskSpace(out var totalSpace, out var freeSpace);

            // Folders whose names contain an underscore are listed as accounts to upgrade. The
            // minimum free space setting is converted from GB to bytes, so 50 becomes
            // 53,687,091,200.
            var storageStatus = new DataStorageStatus
            {
                AccountsToUpgrade = SSGlobals.Settings.StorageVolumes.SelectMany(volume => Directory.GetDirectories(volume, "*_*")).ToList(),
                TotalSpace = totalSpace,
                FreeSpace = freeSpace,
                StorageVolumeMinFreeSpace = SSGlobals.Settings.StorageVolumeMinFreeSpaceGB * 1073741824L
            };
            return storageStatus;
        }
    }
}
