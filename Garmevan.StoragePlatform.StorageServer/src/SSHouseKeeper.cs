/*
 * Fills in the base housekeeper's short, minute and hour callbacks. The short callback does no
 * task work itself; it only raises the shared NewTasksQueued flag when the queue folder holds any
 * file. The minute callback runs the roll-up check and then the mirror schedule check. The hour
 * callback runs DoHousekeeping, where each clean-up step has its own try block, so one failing
 * step is logged and the later steps still run. The mirror check reads its interval, window and
 * last mirror time from the shared SSGlobals.Settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.StorageServer.Interface;
using Garmevan.StoragePlatform.StorageServer.Properties;
using NLog;

namespace Garmevan.StoragePlatform.StorageServer
{
    /// <summary>
    /// The storage server's timed work: picking up queued and rescheduled tasks, the roll-up and
    /// mirror schedules, and the hourly clean-up of deleted accounts, events, completed tasks and logs.
    /// </summary>
    public class SSHouseKeeper : SPHouseKeeper
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly IRollupHelper rollupHelper;
        private readonly IDeleteAccountsHelper deleteAccountsHelper;
        private readonly IAccountManager accountManager;
        private readonly ISSEventManager eventManager;
        private readonly ISSTaskManager taskManager;

        public SSHouseKeeper(ISPTelemetryHelper telemetryHelper, IRollupHelper rollupHelper, IDeleteAccountsHelper deleteAccountsHelper,
            IAccountManager accountManager, ISSEventManager eventManager, ISSTaskManager taskManager)
            : base(telemetryHelper)
        {
            this.rollupHelper = rollupHelper;
            this.deleteAccountsHelper = deleteAccountsHelper;
            this.accountManager = accountManager;
            this.eventManager = eventManager;
            this.taskManager = taskManager;
        }

        protected override ILogger Logger => logger;

        /// <summary>Tasks that wait in the queue (scheduled later or retried) are looked at again.</summary>
        public override void OnShortTimer()
        {
            // The existence check comes first because Directory.EnumerateFiles throws on a missing
            // folder. Any file counts, including tasks that are scheduled for later.
            if (Directory.Exists(SSGlobals.Settings.TaskQueuePath) && Directory.EnumerateFiles(SSGlobals.Settings.TaskQueuePath).Any())
            {
                SPTaskManager.NewTasksQueued = true;
            }
        }

        public override void OnMinuteTimer(TimeSpan timeOfDay)
        {
            // The roll-up check runs before the mirror check on every minute tick.
            rollupHelper.CheckToRollup();
            CheckToMirror(timeOfDay);
        }

        public override void OnHourTimer(TimeSpan timeOfDay)
        {
            DoHousekeeping();
        }

        /// <summary>Queues a scheduled mirror when mirroring is on, the interval has passed and the time lies in the mirror window.</summary>
        private void CheckToMirror(TimeSpan timeOfDay)
        {
            SSSettings settings = SSGlobals.Settings;
            // A mirror is skipped when mirroring is off, a mirror is already running, or fewer
            // than MirrorScheduleInterval minutes have passed since LastMirrorTime (UTC). For
            // example, with an interval of 60 and a last mirror at 10:15, a check at 11:00 sees 45
            // minutes and returns.
            if (!settings.MirroringEnabled || SSGlobals.IsMirrorActive ||
                DateTime.UtcNow - settings.LastMirrorTime < TimeSpan.FromMinutes(settings.MirrorScheduleInterval))
            {
                return;
            }

            TimeSpan start = settings.MirrorScheduleStart;
            TimeSpan stop = settings.MirrorScheduleStop;
            // Equal start and stop allow any time. With 01:00–05:00, 03:00 is inside and 05:00 is
            // not. A start after the stop wraps past midnight: with 22:00–02:00, both 23:30 and
            // 01:00 are inside.
            bool inWindow = start == stop ||
                            (start < stop ? timeOfDay >= start && timeOfDay < stop : timeOfDay >= start || timeOfDay < stop);
            if (inWindow)
            {
                taskManager.QueueTask(StorageServerTasks.Mirror, "Mirror", new Dictionary<string, string> { { "MirrorStartType", "Scheduled" } });
            }
        }

        /// <summary>
        /// ArchiveLogFiles is outside any try block, so an exception from it reaches the caller.
        /// </summary>
        public override void DoHousekeeping()
        {
            try
            {
                deleteAccountsHelper.CheckToDelete();
            }
            catch (Exception e)
            {
                Logger.Error(e, Resources.DoHousekeeping_Delete_old_accounts_e, e.Message);
            }

            try
            {
                eventManager.CleanEventQueue();
            }
            catch (Exception e)
            {
                Logger.Error(e, Resources.DoHousekeeping_Delete_old_events_e, e.Message);
            }

            try
            {
                taskManager.DeleteOldCompletedTasks();
            }
            catch (Exception e)
            {
                // A failure to delete old completed tasks is logged only at Debug level, unlike
                // the other steps, which log at Error level.
                Logger.Debug(e, "DoHousekeeping: DeleteOldCompletedTasks");
            }

            try
            {
                accountManager.LookForOrphanAccounts();
            }
            catch (Exception e)
            {
                Logger.Error(e, Resources.DoHousekeeping_Look_for_orphan_accounts_e, e.Message);
            }

            ArchiveLogFiles();
        }
    }
}
