using System;
using System.IO;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.StorageServer.Properties;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Strings;
using NLog;

namespace Garmevan.StoragePlatform.StorageServer.Tasks
{
    /// <summary>
    /// Creates the data bucket directories.
    /// </summary>
    public class CreateBuckets : BackgroundTask
    {
        /// <summary>
        /// Initialises the task.
        /// </summary>
        /// <param name="taskFile">Task FileStream.</param>
        public CreateBuckets(FileStream taskFile) : base(taskFile)
        {

            activityType = ActivityType.BucketCreate;
            LogContext["color"] = Common.Globals.BaseSettings.IntegrityColor;
        }

        /// <summary>
        /// Creates the buckets.
        /// </summary>
        public override void Execute()
        {
            // The web server may have already created the buckets if it has the rights.
            AccountGuid = "<System>_Initialisation";

            // A failed login means another bucket creation is already running for this account, so
            // this run exits quietly and sends no completion message.
            if (!activityManager.AccountLogin(activityType, this))
            {
                LogInfo(Resources.Creation_of_buckets_is_already_in_progress);
                SkipDoneMessage = true;
                return;
            }

            string dir = taskParams.GetValueOrDefault("Directory", (string) null);
            int levels = taskParams.GetValueOrDefault("Levels", 2);

            SetMessageAndLog(Resources.Creating_x_of_data_bucket_directories_in_y, Formatting.QuantStr(levels, "level"), dir);
            // Each level of nesting multiplies the bucket count by 256, so the default of 2 levels
            // gives 256^2 = 65,536 directories as the progress total.
            StartProgress((long) Math.Pow(256, levels), true, "bucket", true);
            DoCreateBuckets(dir, levels);
            StopProgress();

            if (taskParams.GetValueOrDefault("SetHidden", false))
            {
                // This runs only after every bucket exists, because a read-only root may stop
                // further subdirectories from being created under it.
                File.SetAttributes(dir, FileAttributes.Hidden | FileAttributes.ReadOnly);
            }
            isTaskDone = true;
        }
        /// <summary>
        /// Gets the description of the task.
        /// </summary>
        /// <returns></returns>
        public override string GetTaskDescription()
        {
            return Resources.Create_data_buckets;
        }
    }
}
