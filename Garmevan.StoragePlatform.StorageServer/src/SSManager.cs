using System;
using System.IO;
using System.Linq;
using EasyCaching.Core;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.StorageServer.Interface;
using Garmevan.StoragePlatform.StorageServer.Properties;
using Microsoft.Extensions.DependencyInjection;
using NLog;
using Renvinex.Utilities.Settings;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.StorageServer
{
    /// <summary>
    /// Starts and stops the storage server, drives its timers and runs the task queue when tasks were
    /// queued. A single instance serves the process: the one the DI container creates, or, where no
    /// container runs, one made on first use without settings caches.
    /// </summary>
    public class SSManager : SPServerManager, ISSManager
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private static SSManager instance;

        private readonly IServiceProvider serviceProvider;
        private readonly ISPConcurrentHelper concurrentHelper;

        public SSManager(IExitSignalTimer exitSignalTimer, IServerStatus serverStatus, IServiceProvider serviceProvider, ISPConcurrentHelper concurrentHelper, IEasyCachingProviderFactory cachingProviderFactory = null)
            : base(exitSignalTimer, serverStatus, serviceProvider, concurrentHelper)
        {
            this.serviceProvider = serviceProvider;
            this.concurrentHelper = concurrentHelper;
            AccountSettingsCache = cachingProviderFactory?.GetCachingProvider("AccountSettings");
            LocalSettingsCache = cachingProviderFactory?.GetCachingProvider("LocalSettings");
            instance = this;
        }

        /// <summary>Gets the storage server manager of this process.</summary>
        public static SSManager Instance => instance ?? (instance = new SSManager(ExitSignalTimer.Instance, ServerStatus.Instance, null, null));

        public IEasyCachingProvider AccountSettingsCache { get; }

        public IEasyCachingProvider LocalSettingsCache { get; }

        protected override ILogger Logger => logger;

        public override StartupError Start()
        {
            StartupError result = Starting("StorageServer", SSGlobals.Settings);
            if (result != StartupError.OK)
            {
                return result;
            }

            if (!CheckFolder(nameof(SSGlobals.Settings.CompletedTaskPath), SSGlobals.Settings.CompletedTaskPath))
            {
                return StartupError.DataDriveError;
            }

            string[] volumes = SSGlobals.Settings.StorageVolumes ?? new string[0];
            if (volumes.Length == 0 || volumes.Any(string.IsNullOrEmpty))
            {
                Logger.Error(Resources.Check_the_StorageVolumes_element_in_the_settings_xml_file_has_a_valid_path);
                return StartupError.DataDriveError;
            }

            if (volumes.Select(v => v.TrimEnd('/', '\\')).Distinct(StringComparer.OrdinalIgnoreCase).Count() != volumes.Length)
            {
                Logger.Error(Resources.Duplicate_data_volume_detected_Please_ensure_that_each_StorageVolume_is_unique);
                return StartupError.DataDriveError;
            }

            foreach (string volume in volumes)
            {
                Directory.CreateDirectory(volume);
                if (!CheckFolder("StorageVolume", volume))
                {
                    return StartupError.DataDriveError;
                }
            }

            Directory.CreateDirectory(SSGlobals.Settings.TaskQueuePath);
            Directory.CreateDirectory(SSGlobals.Settings.CompletedTaskPath);

            // Backups were refused while the server started.
            SSGlobals.NoBackupReason = null;

            // Tasks left in the queue by the last run are picked up on the first second tick.
            SPTaskManager.NewTasksQueued = true;

            return base.Start();
        }

        /// <summary>Runs the task queue in a scope of its own when new tasks were queued.</summary>
        protected override void OnSecondTimer(TimeSpan timeOfDay)
        {
            if (!SPTaskManager.NewTasksQueued || SPTaskManager.TaskQueueBusy || StopInProgress || concurrentHelper == null)
            {
                return;
            }

            var token = CancellationToken;
            concurrentHelper.Queue(provider => provider.GetRequiredService<ISSTaskManager>().CheckTaskQueue<StorageServerTasks>(token));
        }

        public override void Stop()
        {
            SSGlobals.NoBackupReason = "Server stopping";
            base.Stop();
        }
    }
}
