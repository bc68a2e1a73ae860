using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.StorageServer.Interface;
using Garmevan.StoragePlatform.StorageServer.Tasks.Move;
using Xunit;

namespace Garmevan.StoragePlatform.StorageServer.Tests
{
    public class MoveTests
    {
        /// <summary>Queues a task file as the server does and opens it as the task manager hands it to the task.</summary>
        internal static FileStream QueueTaskFile(StorageServerTasks task, Dictionary<string, string> args)
        {
            Guid taskId = new SPTaskManager(null).QueueTask(task, args);
            string taskPath = Directory.GetFiles(SSGlobals.Settings.TaskQueuePath)
                .Single(file => File.ReadAllText(file).Contains(taskId.ToString()));
            return new FileStream(taskPath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
        }

        [Fact]
        public void AccountMovesToTheOtherVolumeWithItsData()
        {
            var (accountGuid, _) = AccountTests.CreateAccount("move key");
            IAccountManager accountManager = SSFactory.Instance.CreateAccountManager();
            string source = accountManager.GetAccountDirectory(accountGuid);
            string relativeDataFile = Path.Combine("Data", "0a", "1b", "0a1b2c3d4e5f");
            byte[] content = new byte[100000];
            new Random(3).NextBytes(content);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(source, relativeDataFile)));
            File.WriteAllBytes(Path.Combine(source, relativeDataFile), content);
            string targetVolume = source.StartsWith(ServerFixture.Volume1) ? ServerFixture.Volume2 : ServerFixture.Volume1;

            using (FileStream taskFile = QueueTaskFile(StorageServerTasks.AccountMove,
                       new Dictionary<string, string> { { "AccountGuid", accountGuid }, { "StorageVolume", targetVolume } }))
            using (var task = new MoveToVolume(taskFile))
            {
                task.Execute();
                Assert.True(task.IsTaskDone);
            }

            string target = Path.Combine(targetVolume, accountGuid);
            Assert.Equal(content, File.ReadAllBytes(Path.Combine(target, relativeDataFile)));
            Assert.True(File.Exists(Path.Combine(target, "Settings.txt")));
            Assert.False(Directory.Exists(source));
            Assert.Equal(target, accountManager.GetAccountDirectory(accountGuid));
        }

        [Fact]
        public void MoveToAVolumeTheServerDoesNotHaveLeavesTheAccount()
        {
            var (accountGuid, _) = AccountTests.CreateAccount("move key 2");
            string source = SSFactory.Instance.CreateAccountManager().GetAccountDirectory(accountGuid);

            using (FileStream taskFile = QueueTaskFile(StorageServerTasks.AccountMove,
                       new Dictionary<string, string> { { "AccountGuid", accountGuid }, { "StorageVolume", Path.Combine(ServerFixture.Root, "NotAVolume") } }))
            using (var task = new MoveToVolume(taskFile))
            {
                task.Execute();
                Assert.True(task.IsTaskDone);
            }

            Assert.True(File.Exists(Path.Combine(source, "Settings.txt")));
        }
    }
}
