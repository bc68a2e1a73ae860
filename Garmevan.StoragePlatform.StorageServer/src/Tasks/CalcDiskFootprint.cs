/*
 * Queues a footprint calculation for each account by dropping an empty, uniquely named file into
 * that account's TaskQueue directory. Accounts whose directory is missing are skipped. Accounts
 * whose queuing throws are collected and saved as CSV under the Failures task parameter.
 */
using System;
using System.Collections.Generic;
using Garmevan.StoragePlatform.Common.Enums;
using static Garmevan.StoragePlatform.Common.Globals;
using Garmevan.StoragePlatform.StorageServer.Enums;

namespace Garmevan.StoragePlatform.StorageServer.Tasks
{
	internal class CalcDiskFootprint : BackgroundTask
	{
		#region Private Variables

		private List<string> failures;
		/// <summary>
		/// Created on first failure, so failures stays null when no account fails and no Failures
		/// parameter is written.
		/// </summary>
		private List<string> Failures => failures ?? (failures = new List<string>());

		#endregion

		public CalcDiskFootprint(System.IO.FileStream taskFile)
			: base(taskFile)
		{
			activityType = ActivityType.CalculateDiskFootprint;
			LogContext["color"] = BaseSettings.IntegrityColor;
		}

		protected override bool ShouldVerifyDiskCapacity()
		{
			return false;
		}

		public override void Execute()
		{
			Status = TaskStatus.InProgress;

			//Queue a job for each account to calculate its footprint
			foreach (var account in ssFactory.CreateAccountManager().GetAllAccountDirsInformation())
			{
				// Returning here skips both the Failures parameter and isTaskDone, so a terminated
				// run is not marked done.
				if (Terminated)
				{
					return;
				}

				try
				{
					if (Renvinex.Utilities.Storage.FileSystem.DirectoryExists(account.FullPath))
					{
						// The UTC timestamp plus a GUID keeps file names distinct across runs.
						string taskFile = Renvinex.Utilities.Strings.Formatting.CombinePaths(account.FullPath, "TaskQueue", $"{Renvinex.Utilities.Strings.Conversion.ToFileName(DateTime.UtcNow)}.{Guid.NewGuid()}.{AccountTask.CalcOnDiskFootprint}");
						// The file is empty: its name alone is the queued job, and the handle is
						// disposed at once.
						Renvinex.Utilities.Storage.CreateFile(taskFile, 0L).Dispose();
					}
				}
				catch (Exception ex)
				{
					// A failing account is logged and recorded, and the loop goes on with the
					// rest.
					Failures.Add(account.Name);
					Logger.Error(ex, "Could not queue task to calculate disk footprint for account {0}. {1}", account.Name, ex.Message);
				}
			}

			if (failures != null) //Store failures in task params.
			{
				taskParams["Failures"] = Renvinex.Utilities.Strings.Conversion.ToCSV(failures);
			}

			isTaskDone = true;
		}
	}
}
