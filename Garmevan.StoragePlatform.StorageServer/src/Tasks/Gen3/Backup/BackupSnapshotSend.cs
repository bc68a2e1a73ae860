/*
 * Sends locally stored backup snapshots to a remote storage server. Execute checks the source
 * folder, collects every ".layout" file beneath it, opens one client proxy and calls one of two
 * SendSnapshot overloads per layout. The overload depends on whether a user key or a session was
 * supplied, and sends pause 3 seconds apart. Each send uploads the layout with State "Initialise",
 * then one index file and one payload file per entry with PayloadIndex and PayloadCount headers,
 * then an empty layout with State "Finalise". When the source lies under the snapshot import
 * folder, sent folders are deleted and CleanUp prunes what is left.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Indexing;
using Garmevan.StoragePlatform.Indexing.Gen3;

using Renvinex.Utilities;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.Strings;
using FileSystem = Renvinex.Utilities.FileSystem;

namespace Garmevan.StoragePlatform.StorageServer.Tasks.Gen3.Backup
{
	public class BackupSnapshotSend : BackgroundTaskGen3
	{
		/// <summary>
		/// Captured when the task object is built, so the total time logged by Execute also covers
		/// any wait before Execute runs.
		/// </summary>
		private readonly DateTime importStartTime = DateTime.UtcNow;
		private string importSnapshotFromDir;
		/// <summary>
		/// Combined size of the ".index" files in the folder being sent; each SendSnapshot call
		/// overwrites it and adds it to the payload size for the progress total.
		/// </summary>
		private long indexFileComp;
		private string session;
		private string serverIpAndPort;
		#region Constructors

		public BackupSnapshotSend(Dictionary<string, string> taskParams) : base()
		{
			this.taskParams = taskParams;
			this.activityType = ActivityType.BackupSnapshotSend;
			this.LogContext["color"] = Globals.BaseSettings.BackupColor;

			// Task types listed here may not run at the same time as this task.
			ProhibitedConcurrentTasks.Add(ActivityType.BackupSnapshotSend);
			ProhibitedConcurrentTasks.Add(ActivityType.FixerBackup);
			ProhibitedConcurrentTasks.Add(ActivityType.SyncBackup);
			ProhibitedConcurrentTasks.Add(ActivityType.Archive);

			Init(taskParams["AccountGuid"]);
		}
		
		/// <summary>
		/// Restores the task from a task file; reading AccountGuid below relies on base(taskFile)
		/// having filled taskParams.
		/// </summary>
		public BackupSnapshotSend(FileStream taskFile) : base(taskFile)
		{
			this.activityType = ActivityType.BackupSnapshotSend;
			this.LogContext["color"] = Globals.BaseSettings.BackupColor;

			ProhibitedConcurrentTasks.Add(ActivityType.BackupSnapshotSend);
			ProhibitedConcurrentTasks.Add(ActivityType.FixerBackup);
			ProhibitedConcurrentTasks.Add(ActivityType.SyncBackup);

			Init(taskParams["AccountGuid"]);
		}

		public override string GetTaskDescription()
		{
			return "Backup Snapshot Send";
		}

		private void Init(string accGuid)
		{
			if (Formatting.IsNullOrEmpty(accGuid))
				throw new ArgumentNullException("accGuid", Properties.Resources.Account_Guid_is_not_set_for_account_x.FormatWith(GroupAccountName));

			// Only the first guid of a comma-separated list is used, e.g. "a,b" gives AccountGuid
			// "a".
			string[] accGuids = accGuid.Split(',');
			AccountGuid = accGuids[0];

			{
				// Every send goes to this "Server" address, so construction fails early when it is
				// absent.
				if ((! taskParams.TryGetValue("Server", out serverIpAndPort)))
				{
					throw new Exception("Server not set");
				}
			}

			// Runs after AccountGuid is set, so the log context can include it.
			this.PopulateLogContext(true);
		}

		#endregion Constructors

		public override void Execute()
		{
			// Validates SnapshotDir before base.Execute so a missing or absent folder stops the
			// task before any work starts.
			InitialiseWorkingFolders();

			base.Execute();
			// A plain string prefix test: only snapshots copied into the import folder are treated
			// as disposable and deleted once sent.
			bool mustDeleteFiles = importSnapshotFromDir.StartsWith(SSGlobals.Settings.SnapshotImportFolder);
			int successCount = 0;
			// Layouts are sorted by the layout file's own name, not by its folder, and each one
			// found marks one backup to send.
			string[] backups = Storage.FileSystem.GetEntries(importSnapshotFromDir, FileSystem.ReturnDirectories.Neither, SearchOption.AllDirectories)
				.Where(file => file.ExtensionIs(".layout")).OrderBy(file => file.Name).Select(file => file.FullPath).ToArray();

			LogInfo("Found {0} to import", Formatting.QuantStr(backups.Length, "backup"));

			string groupAccountGuid = AccountGuid;
			string userKey = string.Empty;

			// Because of the short-circuit, "Key" is read only when "Session" is absent; a
			// supplied session therefore always wins and leaves userKey empty.
			if (!taskParams.TryGetValue("Session", out session) && !taskParams.TryGetValue("Key", out userKey))
			{
				throw new Exception("Could not determine Account's user key or a session to use for sending the backup");
			}

			Interface.ISSClientApiService ssClient = null;

			try
			{
				// True only when a non-empty user key came from the "Key" parameter; the proxy is
				// then built from account guid and key, otherwise from the existing session.
				bool hasSessionKey = !Formatting.IsNullOrEmpty(userKey);
				if (hasSessionKey)
				{
					ssClient = SPProxyFactory.Instance.GetProxy<Interface.ISSClientApiService>(this.serverIpAndPort, groupAccountGuid, userKey, true);
				}
				else
				{
					ssClient = SPProxyFactory.GetSessionProxy<Interface.ISSClientApiService>(serverIpAndPort, this.session, true);
				}

				for (int i = 0; i < backups.Length; i++)
				{
					if (i > 0)
					{
						// Pauses between consecutive backups, never before the first.
						Thread.Sleep(3000);
					}
					String currentRunMsg = string.Empty;
					if (backups.Length > 1)
					{
						MessagePrefix = Properties.Resources.Backup_x_of_y.FormatWith(i + 1, backups.Length);
						currentRunMsg = $" (Backup {i + 1}/{backups.Length})";
					}

					bool success;
					if (hasSessionKey)
					{
						success = SendSnapshot(backups[i], ssClient, userKey, mustDeleteFiles, currentRunMsg);
					}
					else
					{
						success = SendSnapshot(backups[i], ssClient, mustDeleteFiles, currentRunMsg);
					}

					if (success) successCount++;
				}

				// Also reached when no layouts were found, since the loop then runs zero times and
				// the task fails with the "no snapshot backups" error.
				if (successCount == 0) 
				{
					LogError(Properties.Resources.Snapshot_backups_should_be_copied_to_one_or_more_folders_with_names_in_the_format, importSnapshotFromDir);
					throw new ApplicationException(string.Format(Properties.Resources.There_were_no_snapshot_backups_found_in_x,
						importSnapshotFromDir));
				}
			}
			catch (Exception e)
			{
				LogException(NLog.LogLevel.Error, "Backup Snapshot could not be sent to " + serverIpAndPort, e);
				throw;
			}
			finally
			{
				ssClient?.Dispose();
			}

			TimeSpan timeTaken = DateTime.UtcNow - importStartTime;
			string message = "Backup Snapshot was successfully sent to " + serverIpAndPort;
			if (timeTaken.TotalSeconds > 1)
			{
				message += Properties.Resources._in_ + Dates.TimePeriod(timeTaken);
			}
			LogInfo(message);
			// Cleanup runs only after every backup was sent.
			isTaskDone = true;

			CleanUp(mustDeleteFiles);
		}

		/// <summary>
		/// First removes the whole source folder when it was an import copy. It then repoints
		/// importSnapshotFromDir to the import folder plus AccountGuid and removes empty
		/// directories there. Failures in either step are only logged as warnings.
		/// </summary>
		private void CleanUp(bool mustDeleteFiles)
		{
			if (mustDeleteFiles)
			{
				try
				{
					if (Directory.Exists(importSnapshotFromDir))
					{
						LogInfo("Deleting contents from default import folder");
						Storage.FileSystem.DeleteDirectory(importSnapshotFromDir);
					}
				}
				catch (Exception ex)
				{
					LogWarn(ex, "Could not delete directory {0}", importSnapshotFromDir);
				}
			}

			try
			{
				importSnapshotFromDir = Formatting.CombinePath(SSGlobals.Settings.SnapshotImportFolder, AccountGuid);

				if (Directory.Exists(importSnapshotFromDir))
				{
					Storage.FileSystem.DeleteEmptyDirectories(importSnapshotFromDir);
				}
			}
			catch (Exception ex)
			{
				LogWarn(ex, "Could not delete directory {0}", importSnapshotFromDir);
			}
		}

		/// <summary>
		/// Sends one snapshot with a user key. The layout is decrypted locally to check it belongs
		/// to this account before anything is uploaded, and its mount table drives which
		/// index/payload pairs are sent. A session is created for the upload when none was given
		/// and closed afterwards.
		/// </summary>
		private bool SendSnapshot(string layoutFilePath, Interface.ISSClientApiService ssClient, string userKey, bool mustDeleteFiles, string postMsg)
		{
			String dir = Path.GetDirectoryName(layoutFilePath);
			LogInfo(Properties.Resources.Starting_import__Source_directory_x, dir);

			var files = Storage.FileSystem.GetEntries(dir, FileSystem.ReturnDirectories.Neither, SearchOption.TopDirectoryOnly);
			// Progress total is payload bytes plus index bytes in the folder, e.g. 3 MB of ".pc"
			// and 1 MB of ".index" gives 4 MB, advanced by each uploaded file's length.
			long totalSize = files.Where(file => file.ExtensionIs(".pc")).Sum(file => file.Size);
			indexFileComp = files.Where(file => file.ExtensionIs(".index")).Sum(file => file.Size);

			string dirName = layoutFilePath.GetParentDir().GetFileNameAnyPlatform();
			// The backup timestamp sent with every call comes from the name of the layout's parent
			// folder.
			DateTime backupUtc = dirName.ToDateTime();
			DateTime sendStartTime = DateTime.UtcNow;

			// A session created here lasts one hour for writing and is closed in the finally
			// block.
			string sessionKey = Formatting.IsNullOrEmpty(this.session) ? ssClient.CreateSession(null, new TimeSpan(1, 0, 0), HttpSessionType.Write).Session : this.session;
			bool success = false;
			try
			{
				if (Formatting.IsNullOrEmpty(AccountGuid))
					throw new Exception("AccountGuid needs to be set");

				Guid accountGuid = Guid.Parse(AccountGuid);
				var headers =  new Dictionary<string, string>{{"Session", sessionKey}, {"State", "Initialise"}};
				BackupLayout layout;
				using (var layoutFileStream = Storage.FileSystem.OpenFile(layoutFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, FileOptions.RandomAccess, false, 65536))
				{
					// The layout is unlocked with the SHA-256 hash of the UTF-8 bytes of the user
					// key.
					layout = new BackupLayout(layoutFileStream, new[]{Encoding.UTF8.GetBytes(userKey).ToSHA256Hash()});
					if (layout.AccountGuid != accountGuid)
					{
						throw new InvalidDataException($"Snapshot account {layout.AccountGuid} does not match target account {AccountGuid}");
					}
					if (layout.KeyTable.Key == null)
					{
						throw new InvalidDataException($"The key table could not be unlocked");
					}
					// Reading the layout moved the stream, so it is rewound to upload the whole
					// file.
					layoutFileStream.Position = 0;
					//this call needs to be blocking as to guarantee that the layout file is saved before we start sending the following files.
					ssClient.SaveBackupLayoutFile(accountGuid, backupUtc,  null, headers, layoutFileStream);
				}

				LogDebug("Saved layout file from {0}", layoutFilePath);
				String backupDir = layoutFilePath.GetDirectoryNameAnyPlatform();
				headers.Remove("State");
				// The server is told how many index/payload pairs follow, one per mount table
				// entry.
				headers["PayloadCount"] = layout.MountTable.Count.ToString();

				StartProgress(totalSize + indexFileComp, false, null, true);

				string currentRunMsg = "Sending " + (totalSize + indexFileComp).ToSizeString(true) + postMsg;
				LogInfo(currentRunMsg);

				for (int i = 0; i < layout.MountTable.Count; i++)
				{
					var entry = layout.MountTable[i];
					string idxFile = Formatting.CombinePath(backupDir, entry.IndexId + ".index");
					// Both files of an entry must exist before either is sent; a missing one
					// aborts the snapshot with an exception.
					if (!Storage.FileSystem.FileExists(idxFile))
					{
						throw new Exception($"Unable to find client index file for backup {backupUtc}: {idxFile}");
					}

					string pcFile = Formatting.CombinePath(backupDir, entry.IndexId + ".pc");
					if (!Storage.FileSystem.FileExists(pcFile))
					{
						throw new Exception($"Unable to find client payload file for backup {backupUtc}: {pcFile}");
					}

					// Zero-based position of this pair among PayloadCount.
					headers["PayloadIndex"] = i.ToString();

					LogDebug("Saving index file from {0}", idxFile);
					using (var input = Storage.ReadFile(idxFile, FileShare.ReadWrite))
					{
						// The index file of an entry is always uploaded before its payload.
						ssClient.SaveBackupIndexFile(accountGuid, backupUtc, entry.IndexId.ToString(), null, input, headers);
						AdvancePositionThreadSafe(input.Length);
					}
					LogDebug("Saved index file from {0}", idxFile);

					LogDebug("Saving payload file from {0}", pcFile);
					using (var input = Storage.ReadFile(pcFile, FileShare.ReadWrite))
					{
						headers["IncludesThumbprints"] = false.ToString();
						ssClient.ProcessPayload(accountGuid, backupUtc, entry.IndexId.ToString(), headers, input);
						AdvancePositionThreadSafe(input.Length);
					}
					LogDebug("Saved payload file from {0}", pcFile);
				}
				StopProgress();
				// Per-payload headers are dropped so the closing call carries only Session and
				// State "Finalise".
				headers.Remove("PayloadIndex");
				headers.Remove("PayloadCount");
				headers.Remove("IncludesThumbprints");
				headers["State"] = "Finalise";
				// The Finalise call sends an empty body.
				using (var stream = new MemoryStream(0))
				{
					ssClient.SaveBackupLayoutFile(accountGuid, backupUtc,  null, headers, stream);
				}

				success = true;
			}
			finally
			{
				// Only a session this method created is closed; a caller-supplied session stays
				// open for the next backup.
				if (Formatting.IsNullOrEmpty(this.session))
				{
					ssClient.CloseSession(sessionKey);
				}
			}

			if (success)
			{
				TimeSpan timeTaken = DateTime.UtcNow - sendStartTime;
				string message = "Backup " + dirName + " was successfully sent to " + serverIpAndPort;
				if (timeTaken.TotalSeconds > 1)
				{
					message += Properties.Resources._in_ + Dates.TimePeriod(timeTaken);
				}
				LogInfo(message);

				// Only this backup's folder is deleted here; failures to delete are logged at
				// debug level and do not change the result.
				if (mustDeleteFiles)
				{
					try
					{
						Storage.FileSystem.DeleteDirectory(dir);
					}
					catch (IOException ex)
					{
						LogDebug(ex, "Could not delete directory {0}", dir);
					}
				}
			}
			else
			{
				LogError("Backup " + dirName + " could not be sent to " + serverIpAndPort);
			}
			return success;
		}

		

		/// <summary>
		/// Sends one snapshot without a user key, so the layout cannot be decrypted. It is uploaded
		/// unread, and the index/payload pairs come from the ".index" files found in its folder
		/// instead of the mount table.
		/// </summary>
		private bool SendSnapshot(string layoutFilePath, Interface.ISSClientApiService ssClient, bool mustDeleteFiles, string postMsg)
		{
			String dir = Path.GetDirectoryName(layoutFilePath);
			LogInfo(Properties.Resources.Starting_import__Source_directory_x, dir);

			var files = Storage.FileSystem.GetEntries(dir, FileSystem.ReturnDirectories.Neither, SearchOption.TopDirectoryOnly);
			long totalSize = files.Where(file => file.ExtensionIs(".pc")).Sum(file => file.Size);
			indexFileComp = files.Where(file => file.ExtensionIs(".index")).Sum(file => file.Size);
			// Index file names in folder order; their count becomes PayloadCount and their
			// position becomes PayloadIndex.
			var idxFiles = files.Where(file => file.ExtensionIs(".index")).Select(file => file.Name).ToArray();

			string dirName = layoutFilePath.GetParentDir().GetFileNameAnyPlatform();
			DateTime backupUtc = dirName.ToDateTime();
			DateTime sendStartTime = DateTime.UtcNow;

			// Without a key no session can be created here, so an existing session is required.
			if (Formatting.IsNullOrEmpty(this.session))
			{
				throw new Exception("A backup session is required when the encryption key is not available");
			}

			string sessionKey = this.session;
			bool success = false;

			try
			{
				if (Formatting.IsNullOrEmpty(AccountGuid))
					throw new Exception("AccountGuid needs to be set");

				Guid accountGuid = Guid.Parse(AccountGuid);
				var headers =  new Dictionary<string, string>{{"Session", sessionKey}, {"State", "Initialise"}};
				using (var layoutFileStream = Storage.FileSystem.OpenFile(layoutFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, FileOptions.RandomAccess, false, 65536))
				{
					//this call needs to be blocking as to guarantee that the layout file is saved before we start sending the following files.
					ssClient.SaveBackupLayoutFile(accountGuid, backupUtc,  null, headers, layoutFileStream);
				}

				LogDebug("Saved layout file from {0}", layoutFilePath);

				string backupDir = layoutFilePath.GetDirectoryNameAnyPlatform();
				headers.Remove("State");
				headers["PayloadCount"] = idxFiles.Length.ToString();

				StartProgress(totalSize + indexFileComp, false, null, true);

				string currentRunMsg = "Sending " + (totalSize + indexFileComp).ToSizeString(true) + postMsg;
				LogInfo(currentRunMsg);

				for (int i = 0; i < idxFiles.Length; i++)
				{
					String idxName = idxFiles[i];
					string idxFile = Formatting.CombinePath(backupDir, idxName);
					if (!Storage.FileSystem.FileExists(idxFile))
					{
						throw new Exception($"Unable to find client index file for backup {backupUtc}: {idxFile}");
					}
					// Strips the extension to get the id, e.g. "12.index" gives "12", which also
					// names the matching "12.pc" payload.
					string indexId = idxName.Remove(idxName.Length - ".index".Length);

					string pcFile = Formatting.CombinePath(backupDir, indexId + ".pc");
					if (!Storage.FileSystem.FileExists(pcFile))
					{
						throw new Exception($"Unable to find client payload file for backup {backupUtc}: {pcFile}");
					}

					headers["PayloadIndex"] = i.ToString();

					LogDebug("Saving index file from {0}", idxFile);
					using (var input = Storage.ReadFile(idxFile, FileShare.ReadWrite))
					{
						ssClient.SaveBackupIndexFile(accountGuid, backupUtc, indexId, null, input, headers);
						AdvancePositionThreadSafe(input.Length);
					}
					LogDebug("Saved index file from {0}", idxFile);

					LogDebug("Saving payload file from {0}", pcFile);
					using (var input = Storage.ReadFile(pcFile, FileShare.ReadWrite))
					{
						headers["IncludesThumbprints"] = false.ToString();
						ssClient.ProcessPayload(accountGuid, backupUtc, indexId, headers, input);
						AdvancePositionThreadSafe(input.Length);
					}
					LogDebug("Saved payload file from {0}", pcFile);
				}
				StopProgress();
				headers.Remove("PayloadIndex");
				headers.Remove("PayloadCount");
				headers.Remove("IncludesThumbprints");
				headers["State"] = "Finalise";
				using (var stream = new MemoryStream(0))
				{
					ssClient.SaveBackupLayoutFile(accountGuid, backupUtc,  null, headers, stream);
				}

				success = true;
			}
			finally
			{
				// This overload never creates a session; the check only closes one when
				// this.session is empty.
				if (Formatting.IsNullOrEmpty(this.session))
				{
					ssClient.CloseSession(sessionKey);
				}
			}

			if (success)
			{
				TimeSpan timeTaken = DateTime.UtcNow - sendStartTime;
				string message = "Backup " + dirName + " was successfully sent to " + serverIpAndPort;
				if (timeTaken.TotalSeconds > 1)
				{
					message += Properties.Resources._in_ + Dates.TimePeriod(timeTaken);
				}
				LogInfo(message);

				if (mustDeleteFiles)
				{
					try
					{
						Storage.FileSystem.DeleteDirectory(dir);
					}
					catch (IOException ex)
					{
						LogDebug(ex, "Could not delete directory {0}", dir);
					}
				}
			}
			else
			{
				LogError("Backup " + dirName + " could not be sent to " + serverIpAndPort);
			}
			return success;
		}

		/// <summary>
		/// Reads SnapshotDir from the task parameters. An absent or empty value, or a folder that
		/// does not exist, marks the task done and throws.
		/// </summary>
		private void InitialiseWorkingFolders()
		{
			if ((!this.taskParams.TryGetValue("SnapshotDir", out importSnapshotFromDir)) ||
			    (Formatting.IsNullOrEmpty(importSnapshotFromDir)))
			{
				//we can't continue
				isTaskDone = true;
				throw new Exception(Properties.Resources.Backup_snapshot_source_directory_not_set);
			}

			if (!Directory.Exists(importSnapshotFromDir))
			{
				isTaskDone = true;
				throw new Exception(Properties.Resources.Backup_snapshot_source_directory_x_does_not_exist.FormatWith(importSnapshotFromDir));
			}
		}

	}
}
