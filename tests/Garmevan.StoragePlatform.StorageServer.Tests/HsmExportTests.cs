/*
 * Backs up two files, runs the HsmExport task for that backup date into a target folder, and reads
 * the export back. The layout is opened with the account's data key, the mount point's index file
 * must exist, and the .pc payload's data entries are chunk-decompressed with the layout's key. The
 * test passes when the payload holds one data entry per file and each entry's bytes equal the file
 * with the item id the backup assigned.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Indexing.Gen3;
using Garmevan.StoragePlatform.Indexing.Payload;
using Renvinex.Utilities.Compression;
using Renvinex.Utilities.Strings;
using Xunit;

namespace Garmevan.StoragePlatform.StorageServer.Tests
{
    public class HsmExportTests
    {
        [Fact]
        public void HsmExportWritesTheBackupAsLayoutIndexAndPayloadWithTheFilesData()
        {
            var client = Gen3Client.Create("hsm key");
            var files = Gen3BackupTests.Files(8);
            var backup = client.Backup(Gen3BackupTests.Date, files);
            string target = Path.Combine(ServerFixture.Root, "Hsm-" + client.AccountGuid);

            Assert.Equal(TaskStatus.Completed, ServerFixture.RunQueuedTask(StorageServerTasks.HsmExport, client.AccountGuid,
                new Dictionary<string, string> { { "BackupDate", Gen3BackupTests.Date.ToFileName() }, { "Target", target } }));

            // The export may nest the date folder, so it is searched for at any depth. Single
            // fails if none or several match.
            string output = Directory.GetDirectories(target, Gen3BackupTests.Date.ToFileName(), SearchOption.AllDirectories).Single();
            var layout = new BackupLayout(Directory.GetFiles(output, "*.layout").Single(), client.DataKey);
            Assert.True(File.Exists(Path.Combine(output, backup.IndexId + ".index")));
            var exported = new Dictionary<int, byte[]>();
            using (var reader = new PayloadReader(File.OpenRead(Path.Combine(output, backup.IndexId + ".pc")), false, layout.KeyTable.Key))
            {
                // The loop ends at the first ReadNextEntry result that is null or is not a
                // DataPayloadEntry.
                for (var entry = reader.ReadNextEntry(true) as DataPayloadEntry; entry != null; entry = reader.ReadNextEntry(true) as DataPayloadEntry)
                {
                    var content = new MemoryStream();
                    using (var data = entry.Stream.ChunkDecompress(true, layout.KeyTable.Key))
                        data.CopyTo(content);
                    exported[entry.ItemId] = content.ToArray();
                }
            }

            Assert.Equal(files.Count, exported.Count);
            foreach (var file in files)
                Assert.Equal(file.Value, exported[backup.ItemIds[file.Key]]);
        }
    }
}
