/*
 * Checks a full Gen3 backup made through Gen3Client, and provides the inputs other tests reuse:
 * Files builds two files from a seed, and Date is the shared backup date. The test checks that the
 * backup is listed with that date, has one .index file and left no temporary folder. It also
 * checks that each file's content is in the data index and present on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Garmevan.StoragePlatform.Indexing;
using Garmevan.StoragePlatform.StorageServer.SingleInstanceStorage;
using Renvinex.StoragePlatform.Indexing;
using Xunit;

namespace Garmevan.StoragePlatform.StorageServer.Tests
{
    public class Gen3BackupTests
    {
        internal static readonly DateTime Date = new DateTime(2024, 3, 1, 10, 11, 46, DateTimeKind.Utc);

        internal static Dictionary<string, byte[]> Files(int seed)
        {
            // Random with a fixed seed yields the same bytes on every run: large.bin takes the
            // first 200000 bytes, then small.txt the next 1000.
            var random = new Random(seed);
            byte[] large = new byte[200000];
            random.NextBytes(large);
            byte[] small = new byte[1000];
            random.NextBytes(small);
            return new Dictionary<string, byte[]> { { "large.bin", large }, { "small.txt", small } };
        }

        [Fact]
        public void InitialisePayloadAndFinaliseWriteTheDataFilesAndTheIndexOfTheBackup()
        {
            var client = Gen3Client.Create("gen3 backup key");
            var files = Files(1);

            client.Backup(Date, files);

            var backup = BackupInfo.GetBackups(Path.Combine(client.AccountDir, "Backups")).Single();
            Assert.Equal(Date, backup.Date);
            Assert.Single(Directory.GetFiles(Path.Combine(client.AccountDir, "Backups", backup.FileName), "*.index"));
            // The temporary folder under Temp\Backups for this backup is gone once finalise has
            // run.
            Assert.False(Directory.Exists(Path.Combine(client.AccountDir, "Temp", "Backups", backup.FileName)));
            using (var dataIndex = DataIndex.GetIndex(client.AccountDir, client.DataKey))
            {
                foreach (var content in files.Values)
                {
                    var entry = dataIndex.GetEntry(Gen3Client.ThumbprintOf(content));
                    Assert.NotNull(entry);
                    Assert.True(entry.PresentOnDisk);
                }
            }
        }
    }
}
