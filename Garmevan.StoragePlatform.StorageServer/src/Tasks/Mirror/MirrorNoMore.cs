/*
 * Deletes stored data for each account directory that is mirrored for a given server, run as a
 * background task. Execute logs in for the Mirror activity, reads the ServerGuid task parameter,
 * then runs a Delete task on each account directory. A failed delete is logged and skipped. The
 * task is marked done only if the loop finishes without termination.
 */
using System;
using System.IO;
using System.Collections.Generic;
using NLog;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Strings;
using Garmevan.StoragePlatform.Common.Enums;
using static Garmevan.StoragePlatform.Common.Globals;
using Garmevan.StoragePlatform.Common.Exceptions;
using Garmevan.StoragePlatform.StorageServer.Properties;

namespace Garmevan.StoragePlatform.StorageServer.Tasks.Mirror
{
	/// <summary>Task to delete data for backups that this server is no longer mirroring.</summary>
	public class MirrorNoMore : BackgroundTask
	{
		private string serverGuid;


		public MirrorNoMore(FileStream taskFile) : base(taskFile)
		{
			activityType = ActivityType.Mirror;
			LogContext["color"] = BaseSettings.MirrorColor;
			ProhibitedConcurrentTasks.Add(ActivityType.Mirror);
		}


		public override void Execute()
		{
			AccountGuid = @"_";
			if (!activityManager.AccountLogin(activityType, this))
			{
				LogInfo(Resources.Mirror_or_Mirror_Restore_already_in_progress);
				// Unlike a missing ServerGuid, a refused login returns without setting isTaskDone.
				return;
			}

			serverGuid = taskParams.GetValueOrDefault(@"ServerGuid");
			if (serverGuid.IsNullOrEmpty())
			{
				logger.Warn(@"The 'ServerGUID' parameter was not specified in the task file");
				isTaskDone = true;
				return;
			}

			IEnumerable<string> accountDirs = ssFactory.CreateAccountManager().GetAccountDirsMirroredByServer(serverGuid);

			foreach (string accountDir in accountDirs)
			{
				try
				{
					using (Delete deleteTask = new Delete(accountDir))
					{
						deleteTask.DeleteReason = DeleteReason.Retention;
						deleteTask.DeleteImmediately = false;
						deleteTask.Execute();
					}
				}
				catch (Exception ex)
				{
					LogException(LogLevel.Warn,
						string.Format(Resources.Unable_to_delete_data_for_account_x_that_is_no_longer_being_mirrored,
						              Path.GetFileName(accountDir)), ex);
				}
				// Termination is checked only after each account's delete, so isTaskDone stays
				// unset when the task stops early.
				if (Terminated) return;
			}

			isTaskDone = true;
		}
	}


}
