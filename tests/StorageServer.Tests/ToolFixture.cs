using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.BackupClient;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.StorageServer;
using Garmevan.StoragePlatform.StorageServer.Interface;
using Garmevan.StoragePlatform.StorageServerProtocol.Tests;
using Renvinex.Utilities.Settings;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StorageServer.Tests
{
    /// <summary>
    /// One storage server's settings and volumes in a temporary folder, configured by the executable's
    /// -Configure switch and loaded as the server loads them; accounts are made by the server's account
    /// manager and each tool runs in the executable's own process, as a user runs it.
    /// </summary>
    internal static class ToolFixture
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
                        root = Path.Combine(Path.GetTempPath(), "ss-tools-" + Guid.NewGuid().ToString("N"));
                        Directory.CreateDirectory(root);
                        // Configured as the installer configures the server, with the server's GUID that setup gives it; this process then loads those settings as the server does.
                        var configure = RunningServer.RunIn(root, "-Configure", "ADMINPASSWORD=admin-pass", "DATAFOLDER=" + Path.Combine(root, "Volume1"), "-settings.ServerGuid=" + Guid.NewGuid());
                        Assert.True(configure.ExitCode == 0, configure.Output);
                        SettingsManager.SettingsFolder = Path.Combine(root, "settings");
                        SSSettings settings = SSGlobals.Settings;
                        Directory.CreateDirectory(settings.StorageVolumes[0]);
                        Directory.CreateDirectory(settings.TaskQueuePath);
                        Directory.CreateDirectory(settings.CompletedTaskPath);
                        Directory.CreateDirectory(settings.EventQueuePath);
                    }

                    return root;
                }
            }
        }

        /// <summary>A new empty folder under the fixture's root.</summary>
        public static string NewFolder(string name)
        {
            string folder = Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>Runs the StorageServer executable in its own process on this server's folders; returns its exit code and what it printed.</summary>
        public static (int ExitCode, string Output) Run(params string[] args)
        {
            return RunningServer.RunIn(Root, args);
        }

        /// <summary>The folder of the log that the executable writes.</summary>
        public static string LogsFolder => Path.Combine(Root, "logs");

        /// <summary>Creates an account as the account server does: its settings with a FixedKey that wraps a new data key in the user key.</summary>
        public static (string Guid, byte[] DataKey) CreateAccount(string userKey, int generation, IDictionary<string, string> extraSettings = null)
        {
            _ = Root;
            string accountGuid = Guid.NewGuid().ToString();
            byte[] dataKey = RandomNumberGenerator.GetBytes(32);
            var settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "AccountGuid", accountGuid },
                { "AccountName", "account-" + accountGuid.Substring(0, 8) },
                { "AccountGroup", "group" },
                { "Active", "True" },
                { "BackupEnabled", "True" },
                { "Generation", generation.ToString() },
                { "FixedKey", SPUtils.GetFixedKey(accountGuid, Encoding.UTF8.GetBytes(userKey), dataKey) }
            };

            foreach (var setting in extraSettings ?? new Dictionary<string, string>())
            {
                settings[setting.Key] = setting.Value;
            }

            IAccountManager accountManager = SSFactory.Instance.CreateAccountManager();
            Assert.Equal(SPResponseCode.OK, accountManager.UpdateAccountSettings(settings, Encoding.UTF8.GetBytes(userKey), false));
            return (accountGuid, dataKey);
        }

        /// <summary>Runs the task queue as the service does until every queued task has finished.</summary>
        public static void DrainQueue()
        {
            var taskManager = SSFactory.Instance.CreateTaskManager<ISSTaskManager>();
            DateTime deadline = DateTime.UtcNow.AddMinutes(1);
            while (Directory.EnumerateFiles(SSGlobals.Settings.TaskQueuePath).Any())
            {
                Assert.True(DateTime.UtcNow < deadline, "The task queue did not drain");
                taskManager.CheckTaskQueue<StorageServerTasks>(CancellationToken.None);
                Thread.Sleep(100);
            }
        }

        /// <summary>Runs the task queue as the service does until the queued task has finished.</summary>
        public static Garmevan.StoragePlatform.Common.Enums.TaskStatus RunQueue(Guid taskId)
        {
            var taskManager = SSFactory.Instance.CreateTaskManager<ISSTaskManager>();
            DateTime deadline = DateTime.UtcNow.AddMinutes(1);
            while (DateTime.UtcNow < deadline)
            {
                taskManager.CheckTaskQueue<StorageServerTasks>(CancellationToken.None);
                var info = taskManager.GetTask<StorageServerTasks>(taskId);
                if (info != null && (info.Status == Garmevan.StoragePlatform.Common.Enums.TaskStatus.Completed || info.Status == Garmevan.StoragePlatform.Common.Enums.TaskStatus.Failed))
                {
                    return info.Status;
                }
                Thread.Sleep(100);
            }
            throw new TimeoutException("Task " + taskId + " did not finish");
        }
    }
}
