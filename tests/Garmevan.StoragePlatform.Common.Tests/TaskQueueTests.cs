/*
 * Queues task files through a task manager subclass and has CheckTaskQueue scan the queue folder
 * from the context's Settings. The subclass's ProcessTask records each run, puts a Completed
 * status into the task parameters and hands them to RemoveTaskFile. The tests expect a task that
 * ran to leave the queue folder and to show up in the completed folder with its status. A file
 * without an extension, or a task due later, is expected to stay in the queue unrun.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Garmevan.StoragePlatform.Common.DataContracts;
using Renvinex.Utilities.FileSystem;
using Xunit;
using TaskStatus = Garmevan.StoragePlatform.Common.Enums.TaskStatus;

namespace Garmevan.StoragePlatform.Common.Tests
{
    /// <summary>
    /// The file task queue (<see cref="SPTaskManager"/>): queued task files are picked up, run and
    /// moved to the completed tasks.
    /// </summary>
    public class TaskQueueTests : CommonTestContext
    {
        public enum TestTasks
        {
            /// <summary>
            /// The enum name is the queued file's extension: Archive gives the ".Archive" suffix
            /// that the tests look for.
            /// </summary>
            Archive = 1
        }

        /// <summary>A server's task manager that runs the Archive task.</summary>
        private class ArchiveTaskManager : SPTaskManager
        {
            /// <summary>
            /// Holds one "task:Folder" string per run, in call order, so a test can check which
            /// tasks ran and with what parameters.
            /// </summary>
            public readonly List<string> Ran = new List<string>();

            public ArchiveTaskManager() : base(Common.SPServiceApiFactory.Instance)
            {
            }

            protected override void ProcessTask<T>(T task, FileStream taskFile, FileInformation file, string fileContent, Dictionary<string, string> taskParams)
            {
                // The enum value formats as its name, so the first test's task records
                // "Archive:projects".
                Ran.Add(task + ":" + taskParams["Folder"]);
                // The status goes into taskParams before they reach RemoveTaskFile, and the first
                // test expects "Status=Completed" in the completed file.
                taskParams["Status"] = TaskStatus.Completed.ToString();
                RemoveTaskFile(taskFile, taskParams, true);
            }
        }

        [Fact]
        public void QueuedTaskIsRunAndMovedToTheCompletedTasksWithItsStatus()
        {
            var taskManager = new ArchiveTaskManager();

            // The returned id names the task file, as id plus "." plus the task name.
            Guid taskId = taskManager.QueueTask(TestTasks.Archive, new Dictionary<string, string> { { "Folder", "projects" } });
            taskManager.CheckTaskQueue<TestTasks>(CancellationToken.None);

            Assert.Equal(new[] { "Archive:projects" }, taskManager.Ran);
            Assert.Empty(Directory.GetFiles(Settings.TaskQueuePath));
            string completed = Path.Combine(Settings.CompletedTaskPath, taskId + ".Archive");
            Assert.True(File.Exists(completed));
            Assert.Contains("Status=Completed", File.ReadAllText(completed));
            TaskInfo<TestTasks> info = taskManager.GetTask<TestTasks>(taskId);
            Assert.Equal(TaskStatus.Completed, info.Status);
        }

        [Fact]
        public void FileWithoutExtensionStaysQueued()
        {
            var taskManager = new ArchiveTaskManager();
            // Written straight into the queue folder without QueueTask, so the file name has no
            // extension.
            string notes = Path.Combine(Settings.TaskQueuePath, "notes");
            File.WriteAllText(notes, "Folder=projects");

            taskManager.CheckTaskQueue<TestTasks>(CancellationToken.None);

            Assert.Empty(taskManager.Ran);
            Assert.True(File.Exists(notes));
        }

        [Fact]
        public void TaskScheduledLaterStaysQueued()
        {
            var taskManager = new ArchiveTaskManager();

            // Due one hour from now, so a check run now must leave it alone.
            Guid taskId = taskManager.QueueTask(TestTasks.Archive, new Dictionary<string, string> { { "Folder", "later" } }, DateTime.UtcNow.AddHours(1));
            taskManager.CheckTaskQueue<TestTasks>(CancellationToken.None);

            Assert.Empty(taskManager.Ran);
            // Exactly one queued file may match, and it must be this task's file.
            Assert.Single(Directory.GetFiles(Settings.TaskQueuePath), f => f.EndsWith(taskId + ".Archive"));
        }
    }
}
