using System;
using System.IO;
using Garmevan.StoragePlatform.Comm.Sys.Accounts;
using Garmevan.StoragePlatform.Comm.Sys.Accounts.Data;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.StorageServer.Properties;
using Garmevan.StoragePlatform.StorageServer.Structs;
using Renvinex.Utilities.Streams;

namespace Garmevan.StoragePlatform.StorageServer.Tasks.Mirror
{
    /// <summary>
    /// Base of the tasks that send one account's backup indexes (MirrorSyncIndex) or data files
    /// (MirrorSyncData) to the mirror server, or to a catch-up folder. The mirror controller gives
    /// each one the connections to the mirror, the throttle and the catch-up folder, runs it and
    /// then calls Finalise.
    /// </summary>
    public abstract class MirrorSyncBase : BackgroundTask
    {
        protected MirrorSyncBase() : base(SSFactory.Instance)
        {
            taskParams = new System.Collections.Generic.Dictionary<string, string>();
        }

        protected MirrorSyncBase(FileStream taskFile) : base(taskFile)
        {
        }

        /// <summary>Gets or sets the account service of the mirror server.</summary>
        public ISSAccountService MirrorAccountService { get; set; }

        /// <summary>Gets or sets the data service of the mirror server.</summary>
        public ISSDataService MirrorDataService { get; set; }

        /// <summary>Gets or sets the data service of the mirror server over a non-secure connection, for the bulk data.</summary>
        public ISSDataService InSecureDataService { get; set; }

        /// <summary>Gets or sets the folder a catch-up is written to instead of the mirror server; null for a normal mirror.</summary>
        public string CatchupDir { get; set; }

        /// <summary>Gets or sets the callback that gives the throttle its current limit in bytes per second.</summary>
        public Func<ThrottleStream, int> OnGetNewMaxBytesPerSecond { get; set; }

        /// <summary>Gets or sets the state of the account on the mirror server.</summary>
        public MirrorAccountStatus MirrorAccountStatus { get; set; }

        /// <summary>Reports what was sent, after Execute, also when Execute failed.</summary>
        internal abstract void Finalise(out long dataSent);

        /// <summary>Roll-ups of the account wait for the mirror where the settings ask so.</summary>
        protected void ProhibitedTasks()
        {
            if (SSGlobals.Settings.ProhibitConcurrentMirrorAndRollups)
            {
                ProhibitedConcurrentTasks.Add(ActivityType.RollUp);
                ProhibitedConcurrentTasks.Add(ActivityType.Rollup);
            }
        }

        /// <summary>Locks the account for this task; false (and the task not done) when another task holds it.</summary>
        protected bool DoLogin()
        {
            if (activityManager.AccountLogin(activityType, this))
            {
                return true;
            }

            LogInfo(Resources.Skipping_Mirror_Account_is_busy_with_x, ActivityTypesToString(activityManager.GetAccountActivity(AccountGuid)));
            return false;
        }
    }
}
