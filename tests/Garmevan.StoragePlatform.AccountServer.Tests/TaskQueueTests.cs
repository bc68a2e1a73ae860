/*
 * Builds the full account-server service set, seeds a small group tree directly in the database
 * and queues a removal for two of its groups. It then runs one pass of the task queue and checks
 * the Deleted flags through a fresh context. The settings folder is pointed at a new temporary
 * path before settings are read, and both task folders named by those settings are created first.
 * The class has a named xUnit collection, so it runs one at a time with any other class in that
 * collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

using Garmevan.StoragePlatform.AccountServer.DataAccess.Enums;
using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Interface;

using Garmevan.StoragePlatform.AccountServerProtocol;

using Microsoft.Extensions.DependencyInjection;

using Renvinex.Utilities.Settings;

using Xunit;

namespace Garmevan.StoragePlatform.AccountServer.Tests
{
    /// <summary>
    /// The removal of a group, as the group API queues it: the task queue removes an empty group with the groups below
    /// it, and refuses a group that still holds backup accounts.
    /// </summary>
    [Collection("Task queue")]
    public class TaskQueueTests : DatabaseTestBase
    {
        [Fact]
        public void TheQueuedRemovalOfAGroupRemovesOnlyAnEmptyOne()
        {
            FirstStart();
            // The settings (and with them the task queue) load from this folder when the test is the first to use them.
            SettingsManager.SettingsFolder = Path.Combine(Path.GetTempPath(), "sp-as-" + Guid.NewGuid().ToString("N"));
            // Both folders must exist before a task is queued; their paths now resolve under the
            // temporary settings folder.
            Directory.CreateDirectory(ASGlobals.Settings.TaskQueuePath);
            Directory.CreateDirectory(ASGlobals.Settings.CompletedTaskPath);

            var services = new ServiceCollection();
            services.AddAccountServerServices();
            using (var container = services.BuildServiceProvider())
            using (var db = new StoragePlatformEntities())
            {
                // Saves each group at once so its Id is set before the next group uses it as
                // ParentId.
                BackupGroups Add(string name, int? parentId, GroupType type)
                {
                    var g = db.BackupGroup.Add(new BackupGroups { Name = name, GroupType = (int)type, ParentId = parentId, GroupGuid = Guid.NewGuid(), CreatedOn = DateTime.UtcNow });
                    db.SaveChanges();
                    return g;
                }
                // Tree: top holds "to remove" and "full"; "to remove" holds "below"; "full" gets
                // one backup account.
                var root = Add("top", null, GroupType.Collection);
                var collection = Add("to remove", root.Id, GroupType.Collection);
                var below = Add("below", collection.Id, GroupType.Group);
                var full = Add("full", root.Id, GroupType.Group);
                // The account makes "full" non-empty, so its removal has to be refused.
                db.BackupAccount.Add(new BackupAccounts { Guid = Guid.NewGuid().ToString(), AccountName = "account", BackupGroupId = full.Id, CreatedOn = DateTime.UtcNow });
                db.SaveChanges();

                var taskManager = container.CreateScope().ServiceProvider.GetRequiredService<IASTaskManager>();
                foreach (var group in new[] { collection, full })
                {
                    // Task parameters are strings, so the group id goes through ToString; one task
                    // per group.
                    taskManager.QueueTask(AccountServerTasks.RemoveGroup, new Dictionary<string, string> { { "GroupId", group.Id.ToString() }, { "InitiatedBy", "tester" } });
                }
                // One pass over the queue handles both tasks before the checks below.
                taskManager.CheckTaskQueue<AccountServerTasks>(CancellationToken.None);

                // A new context reads the rows as stored, not the first context's tracked copies,
                // which still carry the old Deleted values.
                using (var check = new StoragePlatformEntities())
                {
                    Assert.True(check.BackupGroup.Single(g => g.Id == collection.Id).Deleted);
                    // The group below the removed collection is deleted with it.
                    Assert.True(check.BackupGroup.Single(g => g.Id == below.Id).Deleted);
                    // The group holding an account is left as it was.
                    Assert.False(check.BackupGroup.Single(g => g.Id == full.Id).Deleted);
                }
            }
        }
    }
}
