using System;
using System.IO;
using System.Linq;

using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Interface;

using NLog;

namespace Garmevan.StoragePlatform.AccountServer
{
    /// <summary>
    /// The account server's timed work: picking up queued and rescheduled tasks, reading the storage servers' event
    /// channels, and the hourly clean-up of completed tasks and logs.
    /// </summary>
    public class ASHouseKeeper : SPHouseKeeper, IASHouseKeeper
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly IASTaskManager taskManager;
        private readonly IEventMonitor eventMonitor;

        /// <summary>Creates the housekeeper.</summary>
        public ASHouseKeeper(ISPTelemetryHelper telemetryHelper, IASTaskManager taskManager, IEventMonitor eventMonitor)
            : base(telemetryHelper)
        {
            this.taskManager = taskManager;
            this.eventMonitor = eventMonitor;
        }

        /// <inheritdoc />
        protected override ILogger Logger => logger;

        /// <summary>
        /// Tasks that wait in the queue (scheduled later or retried) are looked at again, and the event channels of the
        /// storage servers that are not read (new, or closed since) are opened.
        /// </summary>
        public override void OnShortTimer()
        {
            if (Directory.Exists(ASGlobals.Settings.TaskQueuePath) && Directory.EnumerateFiles(ASGlobals.Settings.TaskQueuePath).Any())
            {
                SPTaskManager.NewTasksQueued = true;
            }

            eventMonitor.OpenEventChannels();
        }

        /// <inheritdoc />
        public override void OnMinuteTimer(TimeSpan timeOfDay)
        {
        }

        /// <inheritdoc />
        public override void OnHourTimer(TimeSpan timeOfDay)
        {
            DoHousekeeping();
        }

        /// <summary>File of the certificate revocation list, in the settings folder.</summary>
        public const string CrlFile = "LicenceServer.crl";

        /// <inheritdoc />
        public void DownloadCrlFromLS()
        {
            byte[] crl;
            using (var client = LicenceManager.CreateClient())
            {
                crl = client.GetCrl(ASGlobals.Settings.ActivationKey);
            }

            File.WriteAllBytes(Path.Combine(Globals.SettingsFolder, CrlFile), crl);
            Logger.Info("Certificate revocation list downloaded from the LicenceServer ({0} bytes)", crl.Length);
        }

        /// <inheritdoc />
        public override void DoHousekeeping()
        {
            try
            {
                taskManager.DeleteOldCompletedTasks();
            }
            catch (Exception e)
            {
                Logger.Debug(e, "DoHousekeeping: DeleteOldCompletedTasks");
            }

            ArchiveLogFiles();
        }
    }
}
