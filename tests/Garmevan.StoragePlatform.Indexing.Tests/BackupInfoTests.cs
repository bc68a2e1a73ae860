/*
 * Lays out backup folders on disk and lists them with BackupInfo.GetBackups. A gen3 backup is a
 * timestamp-named folder that holds a layout file with the same timestamp name. A gen2 backup is a
 * timestamp-named .index file, and a pending one ends in ".index.ToAdd". Parameters decide whether
 * pending indexes, failed or pending backups and rollups are listed.
 */
using System;
using System.IO;
using System.Linq;
using Garmevan.StoragePlatform.Indexing;
using Xunit;

namespace Garmevan.StoragePlatform.Indexing.Tests
{
    public class BackupInfoTests
    {
        [Fact]
        public void GetBackups_FindsBackupFoldersWithLayoutsAndIndexFiles()
        {
            var backups = TestData.NewFolder();
            // The yyyyMMddHHmmss name is the backup date: 20240301101146 is 2024-03-01 10:11:46.
            var gen3 = Path.Combine(backups, "20240301101146");
            Directory.CreateDirectory(gen3);
            File.WriteAllBytes(Path.Combine(gen3, "20240301101146.layout"), new byte[0]);
            Directory.CreateDirectory(Path.Combine(backups, "20240302101146")); // no layout: not a backup yet
            Directory.CreateDirectory(Path.Combine(backups, "temp")); // not a backup folder
            File.WriteAllBytes(Path.Combine(backups, "20240101080000.index"), new byte[0]);
            File.WriteAllBytes(Path.Combine(backups, "20240102080000.index.ToAdd"), new byte[0]); // pending

            var found = BackupInfo.GetBackups(backups);

            // Results are expected in date order, with the January gen2 index before the March
            // gen3 folder; the layoutless folder, "temp" and the .ToAdd file are left out.
            Assert.Equal(new[] { (new DateTime(2024, 1, 1, 8, 0, 0), false), (new DateTime(2024, 3, 1, 10, 11, 46), true) },
                found.Select(b => (b.Date, b.IsGen3)));
            // With pending indexes included, the .ToAdd file becomes a second gen2 backup.
            Assert.Equal(2, BackupInfo.GetBackups(backups, includePendingIndexes: true).Count(b => !b.IsGen3));
        }

        [Fact]
        public void GetBackups_ShowsFailedAndHidesPendingOrRollupsOnRequest()
        {
            var backups = TestData.NewFolder();
            var done = Path.Combine(backups, "20240301101146");
            var pending = Path.Combine(backups, "20240302101146");
            Directory.CreateDirectory(done);
            Directory.CreateDirectory(pending);
            File.WriteAllBytes(Path.Combine(done, "20240301101146.layout"), new byte[0]);
            File.WriteAllBytes(Path.Combine(pending, "20240302101146.layout"), new byte[0]);
            Directory.CreateDirectory(Path.Combine(backups, "20240303101146")); // no layout: failed
            File.WriteAllBytes(Path.Combine(backups, "20240131235959.index"), new byte[0]); // month-end Gen2 rollup
            // Set on a separate BackupInfo, yet later GetBackups calls are expected to see it, so
            // the flag is not held only in this object.
            new BackupInfo(pending).IsTransferPending = true;

            // By default three of the four backups are listed; turning on failed, transfer-pending
            // and finalize-pending lists all four.
            Assert.Equal(3, BackupInfo.GetBackups(backups).Count);
            Assert.Equal(4, BackupInfo.GetBackups(backups, showFailedBackups: true, showTransferPending: true, showFinalizePending: true).Count);
            Assert.DoesNotContain(BackupInfo.GetBackups(backups, showTransferPending: false), b => b.FullPath == pending);
            Assert.DoesNotContain(BackupInfo.GetBackups(backups, includeRollups: false), b => b.IsRollup);
        }
    }
}
