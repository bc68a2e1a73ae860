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
    /// The account server's timed work: picking up queued and rescheduled tasks, and the hourly clean-up of
    /// completed tasks and logs.
    /// </summary>
    public class ASHouseKeeper : SPHouseKeeper, IASHouseKeeper
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly IASTaskManager taskManager;

        /// <summary>Creates the housekeeper.</summary>
        public ASHouseKeeper(ISPTelemetryHelper telemetryHelper, IASTaskManager taskManager)
            : base(telemetryHelper)
        {
            this.taskManager = taskManager;
        }

        /// <inheritdoc />
        protected override ILogger Logger => logger;

        /// <summary>Tasks that wait in the queue (scheduled later or retried) are looked at again.</summary>
        public override void OnShortTimer()
        {
            if (Directory.Exists(ASGlobals.Settings.TaskQueuePath) && Directory.EnumerateFiles(ASGlobals.Settings.TaskQueuePath).Any())
            {
                SPTaskManager.NewTasksQueued = true;
            }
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
