/*
 * Runs an account data erasure against a fresh Gen3 backup and checks both stages of the result.
 * The request names one file by the item id the backup gave it. After the erasure task, the
 * backup's index keeps only the other file's thumbprint, and an erasure record is written. After a
 * roll-up that only updates references, the data index drops the erased content and keeps the
 * rest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Garmevan.StoragePlatform.Common.DataTransferObjects.DataErasure;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Indexing;
using Garmevan.StoragePlatform.StorageServer.SingleInstanceStorage;
using Newtonsoft.Json;
using Xunit;
using Index = Garmevan.StoragePlatform.Indexing.Index;

namespace Garmevan.StoragePlatform.StorageServer.Tests
{
    public class DataErasureTests
    {
        [Fact]
        public void ErasureRemovesTheNamedFileFromTheBackupAndItsDataWithTheRollUpItQueues()
        {
            var client = Gen3Client.Create("erasure key");
            var files = Gen3BackupTests.Files(5);
            var backup = client.Backup(Gen3BackupTests.Date, files);
            // ItemRanges carries a single item id as text, so only the large file's entry in that
            // mount is named. MountId has to be the mount point index id that Backup returned,
            // since item ids belong to that index.
            var request = new dtoFileErasures
            {
                ErasureId = Guid.NewGuid(),
                Erasures = new[] { new dtoFileErasure { AccountId = client.AccountGuid, Backups = new[] { new dtoBackup { BackupDate = Gen3BackupTests.Date,
                    Mounts = new[] { new dtoMount { MountId = backup.IndexId, ItemRanges = backup.ItemIds["large.bin"].ToString() } } } } } }
            };

            Assert.Equal(TaskStatus.Completed, ServerFixture.RunQueuedTask(StorageServerTasks.AccountDataErasure, client.AccountGuid,
                new Dictionary<string, string> { { "DataErasureFiles", JsonConvert.SerializeObject(request) } }));

            var backupInfo = BackupInfo.GetBackups(Path.Combine(client.AccountDir, "Backups")).Single();
            var left = Index.GetEntriesFromClientIndex(backupInfo.FullPath, client.DataKey).Select(e => e.Entry).OfType<LogicalFileEntry>().Select(f => f.Thumbprint).ToList();
            Assert.Equal(new[] { Gen3Client.ThumbprintOf(files["small.txt"]) }, left);
            // The record's name joins the request's ErasureId and the server's ServerGuid with an
            // underscore, followed by the .erasure extension.
            Assert.True(File.Exists(Path.Combine(client.AccountDir, "Erasures", $"{request.ErasureId}_{SSGlobals.Settings.ServerGuid}.erasure")));

            Assert.Equal(TaskStatus.Completed, ServerFixture.RunQueuedTask(StorageServerTasks.RollUp, client.AccountGuid, new Dictionary<string, string> { { "OnlyUpdateReferences", "True" } }));
            using (var dataIndex = DataIndex.GetIndex(client.AccountDir, client.DataKey))
            {
                Assert.Null(dataIndex.GetEntry(Gen3Client.ThumbprintOf(files["large.bin"])));
                Assert.NotNull(dataIndex.GetEntry(Gen3Client.ThumbprintOf(files["small.txt"])));
            }
        }
    }
}
