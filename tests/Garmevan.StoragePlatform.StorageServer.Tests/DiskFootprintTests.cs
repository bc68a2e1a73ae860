using System.Collections.Generic;
using System.IO;
using System.Linq;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.StorageServer.Enums;
using Garmevan.StoragePlatform.StorageServer.Tasks;
using Xunit;

namespace Garmevan.StoragePlatform.StorageServer.Tests
{
    public class DiskFootprintTests
    {
        [Fact]
        public void EveryAccountGetsItsFootprintCalculationQueued()
        {
            var (first, _) = AccountTests.CreateAccount("footprint key 1");
            var (second, _) = AccountTests.CreateAccount("footprint key 2");

            using (FileStream taskFile = MoveTests.QueueTaskFile(StorageServerTasks.CalcDiskFootprint, new Dictionary<string, string>()))
            using (var task = new CalcDiskFootprint(taskFile))
            {
                task.Execute();
                Assert.True(task.IsTaskDone);
            }

            foreach (string accountGuid in new[] { first, second })
            {
                string queue = Path.Combine(SSFactory.Instance.CreateAccountManager().GetAccountDirectory(accountGuid), "TaskQueue");
                Assert.Contains(Directory.GetFiles(queue), file => file.EndsWith("." + AccountTask.CalcOnDiskFootprint));
            }
        }
    }
}
