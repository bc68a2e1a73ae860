/*
 * Backs up four files with single-instance storage turned on. The account task controller then
 * links the new data into the volume's .Global folder. Next to one linked file, the test copies it
 * under a name of '0' characters that no account references. After CleanupSIS, the linked file
 * must remain and the copy must be gone.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Garmevan.StoragePlatform.Common.Enums;
using Xunit;

namespace Garmevan.StoragePlatform.StorageServer.Tests
{
    public class CleanupSisTests
    {
        [Fact]
        public void CleanupKeepsGlobalDataThatAnAccountReferencesAndRemovesTheRest()
        {
            var client = Gen3Client.Create("sis key", new Dictionary<string, string> { { "SisDisabled", "False" } });
            var files = Gen3BackupTests.Files(4);
            client.Backup(Gen3BackupTests.Date, files);
            // The backup leaves its new data to be linked into global storage by the account task controller.
            Assert.Equal(TaskStatus.Completed, ServerFixture.RunQueuedTask(StorageServerTasks.AccountTaskController, null, new Dictionary<string, string>()));

            string volume = Path.GetDirectoryName(client.AccountDir);
            // The global file's name comes from the thumbprint of large.bin.
            string name = Path.GetFileName(Gen3Client.ThumbprintOf(files["large.bin"]).GetFileName());
            // Single() also asserts that exactly one linked copy of the file exists under .Global.
            string linked = Directory.GetFiles(Path.Combine(volume, ".Global"), name, SearchOption.AllDirectories).Single();
            // Same folder and name length as the linked file, but no backup refers to this name.
            string orphan = Path.Combine(Path.GetDirectoryName(linked), new string('0', name.Length));
            File.Copy(linked, orphan);

            // CleanupSIS runs with no account, over the whole server.
            Assert.Equal(TaskStatus.Completed, ServerFixture.RunQueuedTask(StorageServerTasks.CleanupSIS, null, new Dictionary<string, string>()));

            Assert.True(File.Exists(linked));
            Assert.False(File.Exists(orphan));
        }
    }
}
