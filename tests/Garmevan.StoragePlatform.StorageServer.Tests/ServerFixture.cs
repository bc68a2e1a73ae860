using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.StorageServer.Interface;
using Renvinex.Utilities.Settings;

// One storage server per test run (SSGlobals), whose task queue the tests run in turn.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Garmevan.StoragePlatform.StorageServer.Tests
{
    /// <summary>
    /// One storage server per test run: a settings folder and two storage volumes in a temporary
    /// folder, loaded the way the server loads them (SSGlobals reads SSSettings from the settings folder).
    /// </summary>
    internal static class ServerFixture
    {
        private static readonly object initLock = new object();
        private static string root;

        public static string Root
        {
            get
            {
                lock (initLock)
                {
                    if (root == null)
                    {
                        root = Path.Combine(Path.GetTempPath(), "ss-tests-" + Guid.NewGuid().ToString("N"));
                        Directory.CreateDirectory(root);
                        SettingsManager.SettingsFolder = Path.Combine(root, "Settings");
                        Directory.CreateDirectory(SettingsManager.SettingsFolder);
                        SSSettings settings = SSGlobals.Settings;
                        settings.AllowProtectedSet = true;
                        settings.AdminPass = "admin-pass";
                        settings.ServerGuid = Guid.NewGuid().ToString();
                        settings.StorageVolumes = new[] { Path.Combine(root, "Volume1"), Path.Combine(root, "Volume2") };
                        foreach (string volume in settings.StorageVolumes)
                        {
                            Directory.CreateDirectory(volume);
                        }

                        Directory.CreateDirectory(settings.TaskQueuePath);
                        Directory.CreateDirectory(settings.CompletedTaskPath);
                        Directory.CreateDirectory(settings.EventQueuePath);
                    }

                    return root;
                }
            }
        }

        /// <summary>
        /// Queues a task as the server's jobs do and runs the task queue as the service does, until
        /// the task has finished; returns its final status.
        /// </summary>
        public static Common.Enums.TaskStatus RunQueuedTask(StorageServerTasks task, string accountGuid, Dictionary<string, string> args)
        {
            _ = Root;
            var taskManager = SSFactory.Instance.CreateTaskManager<ISSTaskManager>();
            return RunQueue(taskManager.QueueTask(task, accountGuid, args));
        }

        /// <summary>Runs the task queue as the service does until the queued task has finished.</summary>
        public static Common.Enums.TaskStatus RunQueue(Guid taskId)
        {
            _ = Root;
            var taskManager = SSFactory.Instance.CreateTaskManager<ISSTaskManager>();
            DateTime deadline = DateTime.UtcNow.AddMinutes(3); // a task refused as locked is retried a minute later
            while (DateTime.UtcNow < deadline)
            {
                taskManager.CheckTaskQueue<StorageServerTasks>(CancellationToken.None);
                var info = taskManager.GetTask<StorageServerTasks>(taskId);
                if (info != null && (info.Status == Common.Enums.TaskStatus.Completed || info.Status == Common.Enums.TaskStatus.Failed))
                {
                    return info.Status;
                }
                Thread.Sleep(100);
            }
            throw new TimeoutException("Task " + taskId + " did not finish");
        }

        /// <summary>Runs the task queue as the service does until the condition holds (for tasks that jobs queue themselves).</summary>
        public static void RunQueueUntil(Func<bool> condition)
        {
            var taskManager = SSFactory.Instance.CreateTaskManager<ISSTaskManager>();
            DateTime deadline = DateTime.UtcNow.AddMinutes(3); // a task refused as locked is retried a minute later
            while (!condition())
            {
                if (DateTime.UtcNow > deadline)
                    throw new TimeoutException("The queued tasks did not bring the expected result");
                taskManager.CheckTaskQueue<StorageServerTasks>(CancellationToken.None);
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Runs the task queue until no task of the account is running or due, so that the tasks a
        /// job queues for an account (a finalisation's roll-up) do not lock it for the next step.
        /// </summary>
        public static void RunQueueUntilIdle(string accountGuid)
        {
            RunQueueUntil(() => !SSFactory.Instance.GetActivityManager().GetAccountActivity(accountGuid).Any() &&
                !Directory.GetFiles(SSGlobals.Settings.TaskQueuePath).Any(file => File.GetLastWriteTimeUtc(file) <= DateTime.UtcNow &&
                    (Path.GetFileName(file).StartsWith(accountGuid) || ReadShared(file).Contains(accountGuid))));
        }

        private static string ReadShared(string path)
        {
            try
            {
                using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
                    return reader.ReadToEnd();
            }
            catch (IOException)
            {
                return string.Empty;
            }
        }

        public static string Volume1 => Path.Combine(Root, "Volume1");

        public static string Volume2 => Path.Combine(Root, "Volume2");
    }
}
