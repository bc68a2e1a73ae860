/*
 * Checks the two steps of a disk footprint update. The CalcDiskFootprint task, run with no
 * account, only leaves work in each account's TaskQueue folder. The AccountTaskController then
 * runs that work, empties the queue and records the footprint in LocalSettings.
 */
using System.Collections.Generic;
using System.IO;
using Garmevan.StoragePlatform.Common.Enums;
using Xunit;

namespace Garmevan.StoragePlatform.StorageServer.Tests
{
    public class DiskFootprintTests
    {
        [Fact]
        public void FootprintIsQueuedInEachAccountAndTheAccountTaskControllerWritesIt()
        {
            var (accountGuid, _) = AccountTests.CreateAccount("footprint key 1");
            string accountDir = SSFactory.Instance.CreateAccountManager().GetAccountDirectory(accountGuid);
            File.WriteAllBytes(Path.Combine(accountDir, "payload.bin"), new byte[12345]);

            Assert.Equal(TaskStatus.Completed, ServerFixture.RunQueuedTask(StorageServerTasks.CalcDiskFootprint, null, new Dictionary<string, string>()));
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(accountDir, "TaskQueue")));

            Assert.Equal(TaskStatus.Completed, ServerFixture.RunQueuedTask(StorageServerTasks.AccountTaskController, null, new Dictionary<string, string>()));
            Assert.Empty(Directory.GetFiles(Path.Combine(accountDir, "TaskQueue")));
            var settings = LocalSettings.GetOrCreate(Path.Combine(accountDir, "LocalSettings.txt"), accountGuid);
            // The check is "at least", not "exactly", 12345 because the account already holds
            // other files, such as Settings.txt, besides the zero-filled payload.
            Assert.True(settings.OnDiskFootprint >= 12345);
        }
    }
}
