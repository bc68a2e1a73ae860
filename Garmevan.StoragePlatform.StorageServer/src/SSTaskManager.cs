/*
 * Queues storage-server tasks as files in the task queue folder, then checks each file's
 * parameters and starts the matching background task class on a long-running scheduler. QueueTask
 * names each file from the task type and its account or task id, and can add an account to a batch
 * file that is already queued. ProcessTaskParams resolves the account list, checks the account
 * lock and folder, loads any supplied key into the shared data key cache, and adds the
 * CurrentAccount* values. ProcessTask depends on those values to choose a Gen1 or Gen3 class, so
 * it must run after ProcessTaskParams. A start that fails is written back to the file as a retry
 * attempt, until MAX_TASK_ATTEMPTS is passed.
 */
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.api;
using Garmevan.StoragePlatform.Common.api.Task;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.StorageServer.Interface;
using Garmevan.StoragePlatform.StorageServer.Properties;
using Garmevan.StoragePlatform.StorageServer.Tasks;
using Garmevan.StoragePlatform.StorageServer.Tasks.Cloud;
using Garmevan.StoragePlatform.StorageServer.Tasks.Gen1;
using Garmevan.StoragePlatform.StorageServer.Tasks.Gen1.Backup;
using Garmevan.StoragePlatform.StorageServer.Tasks.Gen1.Restore;
using Garmevan.StoragePlatform.StorageServer.Tasks.Gen2;
using Garmevan.StoragePlatform.StorageServer.Tasks.Gen3;
using Garmevan.StoragePlatform.StorageServer.Tasks.Gen3.Archive;
using Garmevan.StoragePlatform.StorageServer.Tasks.Gen3.Backup;
using Garmevan.StoragePlatform.StorageServer.Tasks.Gen3.MalwareScan;
using Garmevan.StoragePlatform.StorageServer.Tasks.Gen3.Restore;
using Garmevan.StoragePlatform.StorageServer.Tasks.Mirror;
using Garmevan.StoragePlatform.StorageServer.Tasks.Mirror.Gen1;
using Garmevan.StoragePlatform.StorageServer.Tasks.Mirror.Gen3;
using Garmevan.StoragePlatform.StorageServer.Tasks.Move;
using Microsoft.ApplicationInsights;
using Newtonsoft.Json;
using Renvinex.Utilities;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Concurrency;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.FileSystem;
using Renvinex.Utilities.Streams;
using Renvinex.Utilities.Strings;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Garmevan.StoragePlatform.StorageServer
{
	public class SSTaskManager : SPTaskManager, ISSTaskManager, ISPTaskManager
	{
		/// <summary>
		/// Upper bound for the Attempt counter that ProcessTask's catch block writes into the task
		/// file. The 14th failed start marks the file TimedOut and removes it instead of retrying
		/// it.
		/// </summary>
		private const int MAX_TASK_ATTEMPTS = 13;
		/// <summary>
		/// ProcessTaskParams stores the first account of the task's list under this key, and
		/// ProcessTask reads it when logging which account a task failed on.
		/// </summary>
		private const string CURRENTACCOUNTGUID = "CurrentAccountGuid";
		/// <summary>
		/// Holds the account folder, from an AccountDir parameter or the account manager.
		/// ProcessTask reads it to get the account's generation from its Settings.txt.
		/// </summary>
		private const string CURRENTACCOUNTDIR = "CurrentAccountDir";
		/// <summary>
		/// Set to "True" only when a Key parameter in the task file produced a data key. Restore
		/// will not start locally without it.
		/// </summary>
		private const string KEYWASSPECIFIED = "KeyWasSpecified";

		//Generation consistent parameters that should not be logged to the activity log
		private static readonly List<string> _temporaryParameters = new List<string> { CURRENTACCOUNTGUID, CURRENTACCOUNTDIR, KEYWASSPECIFIED, "Attempt", "Message", "NumAccounts", "InitiatedBy", "MirrorStartType", "Status", "TimeStarted", "TimeCompleted"};

		/// <summary>
		/// Tasks that must name an account. ProcessTaskParams deletes their file when AccountGuid
		/// is missing or invalid, expands "*" and "#" into account lists, and checks that the
		/// account folder exists. RollUp counts as one of these only when it has an AccountGuid.
		/// </summary>
		private static readonly List<StorageServerTasks> _singleAccountTask = new List<StorageServerTasks>
		{
			StorageServerTasks.Backup,
			StorageServerTasks.Restore,
			StorageServerTasks.RestoreRemote,
			StorageServerTasks.Integrity,
			StorageServerTasks.DataVerification,
			StorageServerTasks.AccountCreate,
			StorageServerTasks.Search,
			StorageServerTasks.BackupSnapAppend,
			StorageServerTasks.RestoreSnapNew,
			StorageServerTasks.Delete,
			StorageServerTasks.ManageSmallFiles,
			StorageServerTasks.AccountMove,
			StorageServerTasks.ConvertData,
			StorageServerTasks.MergeAccount,
			StorageServerTasks.AnalyseData,
			StorageServerTasks.BackupSnapPurge,
			StorageServerTasks.ArchivePurge,
			StorageServerTasks.BackupSnapFinalise
		};

		/// <summary>
		/// Types checked first in ComposeTaskFileName. They always get a file named by task id, so
		/// every queue request makes its own file even when an account is given.
		/// </summary>
		private static readonly List<StorageServerTasks> _distinctTasks = new List<StorageServerTasks>
		{
			StorageServerTasks.BackupSnapAppend
		};

		/// <summary>
		/// Unique tasks that may still get one file per account, but only when a single account (no
		/// comma) is given.
		/// </summary>
		public static readonly List<StorageServerTasks> AllowedAccountSpecificUniqueTasks = new List<StorageServerTasks>
		{
			StorageServerTasks.RollUp
		};

		/// <summary>
		/// Tasks queued under the fixed name "&lt;Task&gt;.&lt;Task&gt;" (for example
		/// "CleanupSIS.CleanupSIS"), so every queue request for one of them maps to the same file
		/// name. The exceptions are account-specific requests allowed by
		/// AllowedAccountSpecificUniqueTasks.
		/// </summary>
		public static readonly List<StorageServerTasks> UniqueTasks = new List<StorageServerTasks>
		{
			StorageServerTasks.CalcDiskFootprint,
			StorageServerTasks.CleanupSIS,
			StorageServerTasks.CreateBuckets,
			StorageServerTasks.MirrorNoMore,
			StorageServerTasks.Mirror,
			StorageServerTasks.MirrorReceiveCatchup,
			StorageServerTasks.MirrorRestoreController,
			StorageServerTasks.RollUp,
			StorageServerTasks.SpeedTest,
			StorageServerTasks.CloudIndexValidation
		};

		public static readonly List<Type> MaintenanceTaskTypes = new List<Type>
		{
			typeof(MirrorController),
			typeof(MirrorControllerV2),
			typeof(MirrorReceiveCatchup),
			typeof(MirrorRestoreController),
			typeof(CalcDiskFootprint),
			typeof(CleanupSIS),
			typeof(RollupController),
			typeof(CreateBuckets),
			typeof(MirrorNoMore),
			typeof(BackupSnapshotSend),
			typeof(SPSpeedTest),
			typeof(AttachAccount),
			typeof(AccountTaskController),
			typeof(StubGlobalFiles),
		};

		/// <summary>
		/// Maps a queue task type to the concrete classes that may run it. StopAllTasks uses this
		/// to find a running task of the requested type on the account and mark it Terminated.
		/// </summary>
		public static readonly Dictionary<StorageServerTasks, List<Type>> TaskMap = new Dictionary<StorageServerTasks, List<Type>>()
		{
			{ StorageServerTasks.RollUp,            new List<Type> { typeof(Tasks.Gen1.RollUp), typeof(Tasks.Gen3.RollUp) } },
			{ StorageServerTasks.Backup,            new List<Type> { typeof(Tasks.Gen1.Backup.Backup), typeof(Tasks.Gen3.Backup.Backup) } },
			{ StorageServerTasks.Restore,           new List<Type> { typeof(Tasks.Gen1.Restore.Restore), typeof(Tasks.Gen1.Restore.RestoreLocal), typeof(Tasks.Gen1.Restore.RestorePusher), typeof(Tasks.Gen1.Restore.RestoreSnapshotExport), typeof(Tasks.Gen3.Restore.RestoreLocal) } },
			{ StorageServerTasks.Mirror,            new List<Type>
																{ typeof(MirrorScanDataIndex), typeof(MirrorReceiveBriefCase),
																	typeof(MirrorReceiveCatchup), typeof(Tasks.Mirror.Gen1.MirrorReceiveData),
																	typeof(Tasks.Mirror.Gen1.MirrorSyncData), typeof(Tasks.Mirror.Gen1.MirrorSyncIndex),
																	typeof(Tasks.Mirror.Gen1.MirrorReceiveIndex), typeof(Tasks.Mirror.Gen3.MirrorReceiveData),
																	typeof(Tasks.Mirror.Gen3.MirrorSyncData), typeof(Tasks.Mirror.Gen3.MirrorSyncIndex),
																	typeof(Tasks.Mirror.Gen3.MirrorReceiveIndex)}
			},
			{ StorageServerTasks.MirrorRestoreController,    new List<Type> { typeof(MirrorRestore), typeof(MirrorRestoreController) } },
			{ StorageServerTasks.MirrorReceiveCatchup,          new List<Type> { typeof(MirrorReceiveCatchup) } },
			{ StorageServerTasks.AccountMove,new List<Type>{typeof(MoveSend), typeof(MoveReceive), typeof(MoveToVolume)} },
			{ StorageServerTasks.Integrity, new List<Type> { typeof(Tasks.Gen1.IntegrityCheck), typeof(Tasks.Gen3.IntegrityCheck) } },
			{ StorageServerTasks.DataVerification, new List<Type>{ typeof(DataVerification) } },
			{ StorageServerTasks.SpeedTest, new List<Type>{ typeof(Tasks.Gen1.SpeedTest)} },
			{ StorageServerTasks.Delete,new List<Type> {typeof(Tasks.Delete)} },
			{ StorageServerTasks.BriefCase, new List<Type>{typeof(Tasks.Gen1.BriefCase)  } },
			{ StorageServerTasks.Search, new List<Type>{typeof(Tasks.Gen1.Search)} },
			{ StorageServerTasks.RestoreSnapNew, new List<Type>{typeof(Tasks.Gen1.Restore.RestoreSnapshotExport), typeof(Tasks.Gen3.Restore.RestoreSnapshotExport)} },
			{ StorageServerTasks.BackupSnapAppend, new List<Type>{typeof(Tasks.Gen1.Backup.BackupSnapshotImport), typeof(Tasks.Gen3.Backup.BackupSnapshotImport)} },
			{ StorageServerTasks.BackupSnapPurge, new List<Type> { typeof(Tasks.Gen1.Backup.BackupPurgePartial), typeof(Tasks.Gen3.Backup.BackupPurgePartial) } },
			{ StorageServerTasks.CleanupSIS, new List<Type>{typeof(CleanupSIS) } },
			{ StorageServerTasks.CreateBuckets, new List<Type>{typeof(CreateBuckets) } },
			{ StorageServerTasks.MirrorNoMore, new List<Type>{typeof(MirrorNoMore) } },
			{ StorageServerTasks.ManageSmallFiles, new List<Type>{typeof(ManageSmallFiles) }},
			{ StorageServerTasks.AccountConfigure, new List<Type>{typeof(AttachAccount) } }
		};

		/// <summary>
		/// StopAllTasks checks StopInProgress before each file and stops scanning the queue once it
		/// is set.
		/// </summary>
		private IServerStatus _serverStatus;

		private IAccountManager AccountManager { get; }
		private IActivityManager ActivityManager { get; }


		/// <summary>
		/// Activity manager and account manager are used throughout: for account folders and key
		/// lookups, account locks, the list of running tasks, and the list of queued activity shown
		/// for pending files.
		/// </summary>
		public SSTaskManager(IServerStatus serverStatus, ISPServiceApiFactory spServiceFactory, IAccountManager accountManager, IActivityManager activityManager) : base(spServiceFactory)
		{
			_serverStatus = serverStatus;
			AccountManager = accountManager;
			ActivityManager = activityManager;
		}

		/// <summary>
		/// Matching is exact and case-sensitive against _temporaryParameters, so a parameter that
		/// differs only in case is not treated as temporary.
		/// </summary>
		protected override bool IsTemporaryParameter(string parameterName)
		{
			if (_temporaryParameters.Contains(parameterName))
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Handles a QueueRemoteTask file: sends the named Task with its arguments to the queue
		/// service of the named Server, then removes the local file. A missing Server or Task fails
		/// the file, and so does a Delete task whose reason is not Policy. Failures from the remote
		/// call are thrown to ProcessTask, which retries.
		/// </summary>
		private void QueueTaskOnRemoteServer(Dictionary<string, string> taskParams, FileStream taskFile, string fileContent)
		{
			string server = taskParams.GetValueOrDefault("Server");
			if (server.IsNullOrEmpty())
			{
				Logger.Warn(Resources.Could_not_queue_task_on_remote_server_File_does_not_have_a_Serve_parameter);
				taskParams["Status"] = Common.Enums.TaskStatus.Failed.ToString();
				RemoveTaskFile(taskFile, taskParams);
				return;
			}

			string task;
			string mirrorPass;
			if (!taskParams.TryGetValue("Task", out task))
			{
				Logger.Warn(Resources.Could_not_queue_task_on_remote_server_x_File_does_not_have_a_Task_parameter, server);
				taskParams["Status"] = Common.Enums.TaskStatus.Failed.ToString();
				RemoveTaskFile(taskFile, taskParams);
				return;
			}

			// The arguments sent are parsed from the file's raw text. The four routing and
			// credential keys removed below are dropped, so the remote queue receives only the
			// task's own arguments. Removing a key that is absent does nothing.
			Dictionary<string, string> nvPairs = new Dictionary<string, string>();
			if (!fileContent.IsNullOrEmpty())
			{
				nvPairs = fileContent.ToNameValueList(StringComparer.OrdinalIgnoreCase);
			}

			nvPairs.Remove("Attempt");
			nvPairs.Remove("Server");
			nvPairs.Remove("Task");
			nvPairs.Remove("MirrorPassword");

			string queuedTaskId;
			// Mirror branch: used when the target is the configured mirror address or the file
			// names a MirrorUser. It also sends the account's cached data key, which is null when
			// AccountGuid is absent or not cached.
			if (server == SSGlobals.Settings.MirrorIPAndPort || taskParams.ContainsKey("MirrorUser"))
			{
				byte[] accountKey = null;
				if (taskParams.ContainsKey("AccountGuid"))
				{
					accountKey = SSGlobals.DataKeyCache.GetValueOrDefault(taskParams["AccountGuid"]);
				}

				string mirrorUser = taskParams.GetValueOrDefault("MirrorUser", SSGlobals.Settings.MirrorUser);
				// The "admin" user (any case) gets the base admin password. Any other user gets
				// the configured mirror password, unless the file supplies MirrorPassword. That
				// value is first decrypted with AES-CBC keyed by the admin password; if decryption
				// throws, the text is used as it stands.
				mirrorPass = mirrorUser.SameText("admin") ? Common.Globals.BaseSettings.AdminPass : SSGlobals.Settings.MirrorPassword;
				if (!mirrorUser.SameText("admin") && taskParams.ContainsKey("MirrorPassword"))
				{
					// We want a regular Exception, not a CryptographicException
					try
					{
						mirrorPass = taskParams["MirrorPassword"].DecryptWithAesCBC(Common.Globals.BaseSettings.AdminPass);
					}
					catch (Exception)
					{
						mirrorPass = taskParams["MirrorPassword"];
					}
				}

				// .Result blocks until the remote call finishes. A failure surfaces as an
				// exception that ProcessTask catches, so the file is kept and retried rather than
				// removed.
				queuedTaskId = SPServiceApiFactory.GetService<IQueueService>(server, mirrorUser, mirrorPass, true).QueueTask(task, nvPairs, null, accountKey).Result;
				Logger.Trace("Queued {0} task on {1} with TaskId {2}", task, server, queuedTaskId);
				taskParams["RemoteTaskId"] = queuedTaskId;
				Logger.Info(Resources.Task_x_has_been_queued_on_mirror_server_y, task, server);
			}
			else
			{
				// Other servers accept Delete from here only when DeleteReason parses to Policy. A
				// missing or unparsable reason leaves the enum's default value, so it passes only
				// if that default is Policy.
				if (task.Equals(StorageServerTasks.Delete.ToString()))
				{
					string deleteReason = taskParams.FirstOrDefault(kv => kv.Key == "DeleteReason").Value;
					Enum.TryParse(deleteReason, out DeleteReason reason);
					if (reason != DeleteReason.Policy)
					{
						Logger.Warn(Resources.AccountDelete_must_by_queued_from_the_AccountServer);
						taskParams["Status"] = Common.Enums.TaskStatus.Failed.ToString();
						RemoveTaskFile(taskFile, taskParams);
						return;
					}
				}

				// Non-mirror targets are called as admin with this server's own admin password,
				// and no data key is sent.
				queuedTaskId = SPServiceApiFactory.GetService<IQueueService>(server, "admin", SSGlobals.Settings.AdminPass, true).QueueTask(task, nvPairs).Result;
				taskParams["RemoteTaskId"] = queuedTaskId;
				Logger.Trace("Queued {0} task on {1} with TaskId {2}", task, server, queuedTaskId);
				Logger.Info(Resources.Task_x_has_been_queued_on_server_y, task, server);
			}

			// On success the file is removed with Status Queued, and taskParams now carries
			// RemoteTaskId for RemoveTaskFile to record.
			lock (TaskFileLock)
			{
				taskParams["Status"] = Common.Enums.TaskStatus.Queued.ToString();
				RemoveTaskFile(taskFile, taskParams);
			}
		}

		/// <summary>
		/// Takes the account from args["AccountGuid"] (null when args or the key is missing) and
		/// applies the account-aware naming rules below.
		/// </summary>
		protected override string ComposeTaskFileName<T>(T taskType, Dictionary<string, string> args, DateTime scheduledTime)
		{
			string accountGuid = null;
			if (args != null)
			{
				args.TryGetValue("AccountGuid", out accountGuid);
			}

			return ComposeTaskFileName(taskType, accountGuid, args, scheduledTime);
		}

		/// <summary>
		/// Builds "&lt;prefix&gt;.&lt;TaskType&gt;". The base class's GetOrSetTaskId supplies a
		/// task id prefix. Examples: Backup with "A" gives "A.Backup"; Backup with "A,B" falls to
		/// the base naming; Backup with no account gives "&lt;taskId&gt;.Backup"; RollUp with "A"
		/// gives "A.RollUp"; RollUp with "A,B" or none gives "RollUp.RollUp"; BackupSnapAppend
		/// always gives "&lt;taskId&gt;.BackupSnapAppend".
		/// </summary>
		private string ComposeTaskFileName<T>(T taskType, string account, Dictionary<string, string> args, DateTime scheduledTime) where T : struct, IConvertible
		{
			// The generic task value is converted to StorageServerTasks through its integer value,
			// so any enum passed in is read as a storage-server task number.
			StorageServerTasks serverTasks = (StorageServerTasks)Enum.ToObject(typeof(StorageServerTasks), taskType.ToInt32(null));
			if (_distinctTasks.Contains(serverTasks))
			{
				return $"{GetOrSetTaskId(ref args)}.{taskType}";
			}

			if (account.IsNullOrEmpty())
			{
				if (UniqueTasks.Contains(serverTasks))
				{
					return $"{taskType}.{taskType}";
				}
				else
				{
					return $"{GetOrSetTaskId(ref args)}.{taskType}";
				}
			}
			else
			{
				if (UniqueTasks.Contains(serverTasks))
				{
					if (AllowedAccountSpecificUniqueTasks.Contains(serverTasks) && account.IndexOf(',') < 0)
					{
						return $"{account}.{taskType}";
					}
					else
					{
						return $"{taskType}.{taskType}";
					}
				}
				else
				{
					//Batched tasks run against many accounts
					if (account.IndexOf(',') < 0)
					{
						return $"{account}.{taskType}";
					}
					else
					{
						return base.ComposeTaskFileName(taskType, args, scheduledTime);
					}
				}
			}
		}

		/// <summary>
		/// Returns the id of the queued task. When addToBatch is true and a file of this type
		/// already exists, it returns that file's TaskID (Guid.Empty if it has none) and does not
		/// create a new file. Otherwise it writes a new file through CreateTaskFile and sets
		/// NewTasksQueued.
		/// </summary>
		public Guid QueueTask(StorageServerTasks task, string account = null, Dictionary<string, string> args = null, DateTime? scheduledTime = null, bool? addToBatch = null)
		{
			Directory.CreateDirectory(SSGlobals.Settings.TaskQueuePath);

			if (!account.IsNullOrEmpty())
			{
				//if account is a Guid or CSV list of Guids, copy it to the AccountGuid parameter for queuing if it hasn't already been.
				if (account.IsGuid() || account.Contains(","))
				{
					if (args == null)
					{
						args = new Dictionary<string, string>() { { "AccountGuid", account } };
					}
					else if (!args.ContainsKey("AccountGuid"))
					{
						args["AccountGuid"] = account;
					}
				}
			}

			// An unspecified schedule means "now" in UTC. The same value is used for the file name
			// and for CreateTaskFile.
			scheduledTime = scheduledTime ?? DateTime.UtcNow;
			if (addToBatch.HasValue && addToBatch.Value)
			{
				// The batch target is the first queue file whose extension equals the task name
				// (any case). Any account's file of that type can be extended.
				string existingTaskFile = Directory.GetFiles(SSGlobals.Settings.TaskQueuePath).Where(f => Path.GetExtension(f).TrimStart('.').SameText(task.ToString())).FirstOrDefault();
				if (existingTaskFile != null)
				{
					try
					{
						lock (TaskFileLock)
						{
							// Opening for read/write with only read sharing throws IOException
							// when another stream holds the file open for writing. The catch block
							// below handles that case.
							using (FileStream taskFile = Renvinex.Utilities.Storage.FileSystem.OpenFile(existingTaskFile, FileMode.Open, FileAccess.ReadWrite, FileShare.Read, FileOptions.SequentialScan | FileOptions.WriteThrough))
							{
								string taskContent = taskFile.ContentsAsString();
								Dictionary<string, string> @params = taskContent.ToNameValueList(StringComparer.OrdinalIgnoreCase);
								// Precondition: args must contain AccountGuid here, which holds
								// when account was a Guid or list. The account is added only when
								// its text does not already appear in the stored list.
								if (@params.TryGetValue("AccountGuid", out var accountGuids) && !accountGuids.Contains(args["AccountGuid"]))
								{
									@params["AccountGuid"] = accountGuids + "," + args["AccountGuid"];
									if (@params.TryGetValue("NumAccounts", out var numAccounts))
									{
										// When NumAccounts exists it is incremented, with a
										// missing or unreadable value read as 1. Otherwise it is
										// computed from the new list: "a,b,c" has two commas, so
										// the count is 3.
										@params["NumAccounts"] = (numAccounts.ToInt(1) + 1).ToInvariantString();
									}
									else
									{
										@params["NumAccounts"] = (@params["AccountGuid"].Count(x => x == ',') + 1).ToInvariantString();
									}

									// The updated lines overwrite the file from the start, and
									// SetLength cuts off any old bytes left past the new end.
									taskFile.Position = 0;
									taskFile.Write(@params.ToNameValueLines().ToSingleLine().ToUtf8());
									taskFile.SetLength(taskFile.Position);
								}

								taskFile.Close();

								// The TaskID is read after the stream is closed. A file without a
								// valid Guid TaskID makes the method return Guid.Empty through the
								// line below.
								if (@params.TryGetValue("TaskID", out var taskId))
								{
									if (taskId.IsGuid())
									{
										return new Guid(taskId);
									}
								}
							}

							return Guid.Empty;
						}
					}
					catch (IOException)
					{
						// When the batch file could not be opened and the task is MalwareScan, the
						// account is added to the running malware scan instead. If that fails or
						// none is running, the code falls through and queues a separate file.
						var activity = ActivityManager.ActivityItems.FirstOrDefault(a => task == StorageServerTasks.MalwareScan && a.Activity.ActivityType == ActivityType.MalwareScan); //If locked, see if the running task is a malware scan
						if (activity != null)
						{
							try
							{
								activity.Task.AddAccountToBatch(account);
								return activity.Task.TaskId ?? Guid.Empty;
							}
							catch (Exception e)
							{
								Logger.Warn(e, $"Could nog add account {account} to running task {task}");
							}
						}
					}
				}
			}

			// Reached when not batching, when no file of this type exists, or when the locked file
			// could not be extended.
			string fileName = ComposeTaskFileName(task, account, args, scheduledTime.Value);
			var newTaskId = CreateTaskFile(fileName, task, args, scheduledTime);
			NewTasksQueued = true;
			return newTaskId;
		}


		/// <summary>
		/// Queues a task of an account in the account's own TaskQueue folder, as
		/// &lt;time&gt;.&lt;task id&gt;.&lt;task&gt; holding the arguments as name=value lines.
		/// </summary>
		public Guid QueueTask(Enums.AccountTask task, string accountGuid, Dictionary<string, string> args)
		{
			// The id is new on every call, so each request makes its own file. This per-account
			// queue is separate from the server's TaskQueuePath that the other methods scan.
			Guid taskId = Guid.NewGuid();
			string queue = Renvinex.Utilities.Strings.Formatting.CombinePaths(AccountManager.GetAccountDirectory(accountGuid), "TaskQueue");
			Directory.CreateDirectory(queue);
			string taskFile = Renvinex.Utilities.Strings.Formatting.CombinePath(queue, $"{Renvinex.Utilities.Strings.Conversion.ToFileName(DateTime.UtcNow)}.{taskId}.{task}");
			File.WriteAllBytes(taskFile, (args ?? new Dictionary<string, string>()).ToNameValueLines().ToSingleLine().ToUtf8());
			return taskId;
		}

		/// <summary>
		/// Removes queued files for an account, optionally only those of one task type. Before
		/// deleting a matching file it marks a running task of that type on the account as
		/// Terminated. Unknown or unparsable files met during the scan are deleted as well.
		/// Precondition: accountGuid must not be null, because it is lower-cased for matching.
		/// </summary>
		public void StopAllTasks(string accountGuid, StorageServerTasks? taskType)
		{
			string[] files = Directory.GetFiles(SSGlobals.Settings.TaskQueuePath);

			foreach (string f in files)
			{
				if (_serverStatus.StopInProgress)
				{
					break;
				}

				string ext = Path.GetExtension(f)?.TrimStart('.');

				// .txt files in the queue folder are not task files and are left alone.
				if (ext.SameText("txt")) { continue; }

				StorageServerTasks tt;
				try
				{
					// The extension is the task type name. ToEnum throws ArgumentException for a
					// name that is not a StorageServerTasks value, and such files are deleted
					// below.
					tt = ext.ToEnum<StorageServerTasks>();
				}
				catch (ArgumentException)
				{
					Logger.Error(Resources.Unknown_task_x_in_queue, ext);

					lock (TaskFileLock)
					{
						Storage.DeleteFile(f, false);
					}

					continue;
				}

				// QueueRemoteTask files pass this filter whatever the requested type. They are
				// matched later by their Task parameter.
				if (taskType.HasValue && tt != taskType.Value && tt != StorageServerTasks.QueueRemoteTask)
				{
					continue;
				}

				// An empty file keeps this dictionary empty. It then has no AccountGuid and is
				// never removed by this method.
				Dictionary<string, string> taskParams = new Dictionary<string, string>(0);
				string taskFileContents, inAccount;

				try
				{
					// A file that cannot be opened, for example one held by a task that is
					// starting, is skipped and stays in the queue.
					using (SafeFileStream taskFile = new SafeFileStream(f, FileMode.Open, FileAccess.ReadWrite, FileShare.Delete | FileShare.Read))
					{
						taskFileContents = taskFile.ContentsAsString();
					}
					if (!taskFileContents.IsNullOrEmpty())
					{
						try
						{
							taskParams = taskFileContents.ToNameValueList(StringComparer.OrdinalIgnoreCase);
						}
						catch (Exception ex)
						{
							Logger.Error(ex, Resources.Could_not_parse_parameters_for_task_x_with_content_y.FormatWith(f, taskFileContents));
							lock (TaskFileLock)
							{
								Storage.DeleteFile(f, false);
							}

							continue;
						}
					}
				}
				catch (IOException)
				{
					continue;
				}

				// Only when a type is requested must a remote-queue file's Task parameter name
				// that type (any case). With no type, every remote-queue file for the account is
				// removed.
				if (tt == StorageServerTasks.QueueRemoteTask && taskType != null)
				{
					if (!taskParams.TryGetValue("Task", out var param))
					{
						continue;
					}

					if (!param.SameText(taskType.Value.ToString()))
					{
						continue;
					}
				}

				// Matching is a case-insensitive substring test on AccountGuid. A batched list
				// containing the account matches, and the whole file is then deleted, other
				// accounts included.
				if (taskParams.TryGetValue("AccountGuid", out inAccount) && inAccount.ToLower().Contains(accountGuid.ToLower()))
				{
					if (taskType != null)
					{
						// A task type that has no TaskMap entry matches no running task, so only
						// mapped types can terminate a running task.
						TaskMap.TryGetValue(taskType.Value, out var mappedTypes);
						var taskToTerminate = ActivityManager.ActivityItems
							.Where(item => item.Activity.AccountGuid == accountGuid && mappedTypes != null && mappedTypes.Contains(item.Task.GetType()))
							.Select(item => item.Task).FirstOrDefault();

						if (taskToTerminate != null)
						{
							Logger.Warn(Resources.Trying_to_terminate_delete_task_from_task_queue);
							((Tasks.Base)taskToTerminate).Terminated = true;
						}
					}

					// Tries the delete up to 10 times, sleeping 10 seconds after each IOException,
					// so a locked file can block this call for about 100 seconds before it gives
					// up and moves on.
					int attempts = 0;
					while (File.Exists(f))
					{
						attempts++;
						if (attempts <= 10)
						{
							try
							{
								Storage.DeleteFile(f, false);
								Logger.Info("Removing {0} from task queue", f);
							}
							catch (IOException)
							{
								Logger.Warn(Resources.Trying_to_delete_pending_delete_task_from_task_queue);
								Thread.Sleep(10000);
							}
						}
						else
						{
							break;
						}
					}
				}
			}
		}


		/// <summary>
		/// Builds the queued activity entry for one pending file, keyed by file name. The message
		/// becomes "Queued", then ", attempt N" when Attempt &gt; 0, then ": &lt;Message&gt;". For
		/// example, Attempt=2 and Message="disk busy" give "Queued, attempt 2: disk busy". Any read
		/// or parse error only drops the file from the list.
		/// </summary>
		protected override void PreProcessTask<T>(FileInformation file, T task, ref Dictionary<string, Common.Structs.ActivityItem> queuedActivity)
		{
			try
			{
				Dictionary<string, string> nvPairs = File.ReadAllText(file.FullPath).ToNameValueList(StringComparer.OrdinalIgnoreCase);

				string accountGuid = nvPairs.GetValueOrDefault("AccountGuid", string.Empty);

				string taskStatus = "Queued";

				int attemptCount = nvPairs.GetValueOrDefault("Attempt", 0);
				if (attemptCount > 0)
				{
					taskStatus += ", attempt " + attemptCount.ToString();
				}

				string statusMessage = nvPairs.GetValueOrDefault("Message", string.Empty);
				if (!statusMessage.IsNullOrEmpty())
				{
					taskStatus += ": " + statusMessage;
				}

				if (queuedActivity == null)
				{
					queuedActivity = new Dictionary<string, Common.Structs.ActivityItem>();
				}

				// Account name and group are shown as "Queued" because the account is not looked
				// up for pending files.
				queuedActivity[file.Name] = new Common.Structs.ActivityItem
				{
					AccountGuid = accountGuid,
					TaskFile = file.Name,
					Position = 0,
					Message = taskStatus,
					ActivityType = TaskToActivity(task),
					AccountName = "Queued",
					AccountGroup = "Queued"
				};
			}
			catch (Exception e)
			{
				Logger.Debug("Could not add queued task to task list: {0}", e.Message);
			}
		}

		/// <summary>
		/// Decides whether a queue file can start now. It returns true with the working keys added
		/// to taskParams. It returns false with deleteTaskFile true when the file can never run,
		/// and false with deleteTaskFile false when it should wait, such as when the account is
		/// locked or when the batch was rewritten.
		/// </summary>
		protected override bool ProcessTaskParams<T>(T task, FileStream taskFile, FileInformation file, ref Dictionary<string, string> taskParams, out bool deleteTaskFile)
		{
			StorageServerTasks serverTaskType = (StorageServerTasks)Enum.ToObject(typeof(StorageServerTasks), task.ToInt32(null));
			deleteTaskFile = false;

			bool hasAccount = taskParams.TryGetValue("AccountGuid", out string accountGuid);

			// RollUp is per-account only when it names an account. Without one it runs the
			// RollupController in ProcessTask.
			bool isSingleAccountTask = _singleAccountTask.Contains(serverTaskType) || (serverTaskType == StorageServerTasks.RollUp && hasAccount);

			bool keyWasSpecified;

			if (isSingleAccountTask)
			{
				//make sure the right parameter is specified
				if (!hasAccount)
				{
					Logger.Error(Resources.Task_file_for_task_x_does_not_contain_a_valid_Account_Guid, task.GetDescription());
					deleteTaskFile = true;
					return false; // Task file must have an Account Guid parameter specified
				}

				// Only the first entry of a comma list is checked. "*" and "#" are the only
				// non-Guid values accepted, and each is replaced by an explicit list that is
				// written back to the file.
				if (!accountGuid.Split(',')[0].IsGuid())
				{
					if (accountGuid.Equals("*"))
					{
						List<string> lst = AccountManager.GetAllAccountGuids().ToList();
						if (lst.Count > 0)
						{
							accountGuid = lst[0];
							taskParams["AccountGuid"] = lst.ToCSV();
							Logger.Warn(Resources.Task_x_will_run_for_all_y_on_StorageServer, task.GetDescription(), lst.Count.QuantStr(Resources.account));
						}
						else
						{
							Logger.Info(Resources.There_are_not_any_accounts_on_the_StorageServer_to_run_task_file_x_for.FormatWith(task.GetDescription()));
							deleteTaskFile = true;
							return false;
						}
					}
					else if (accountGuid.Equals("#"))
					{
						// "#" selects cache keys that are Guids and whose account folder exists,
						// meaning accounts with a loaded data key. The SHA-1 hex entries stored in
						// the same cache are skipped by the IsGuid test.
						List<string> lst = SSGlobals.DataKeyCache.Keys.Where(key => key.IsGuid() && Directory.Exists(AccountManager.GetAccountDirectory(key))).ToList();
						if (lst.Count > 0)
						{
							accountGuid = lst[0];
							taskParams["AccountGuid"] = lst.ToCSV();
							Logger.Info(Resources.Task_x_will_run_for_y_with_available_encryption_keys_on_StorageServer, task.GetDescription(), lst.Count.QuantStr(Resources.account));
						}
						else
						{
							Logger.Info(Resources.There_are_not_any_encryption_keys_available_on_the_StorageServer_to_run_task_file_x_for.FormatWith(task.GetDescription()));
							deleteTaskFile = true;
							return false;
						}
					}
					else
					{
						Logger.Error(Resources.Task_file_for_task_x_does_not_contain_a_valid_Account_Guid, task.GetDescription());
						deleteTaskFile = true;
						return false; // Task file must have an Account Guid parameter specified
					}

					lock (TaskFileLock)
					{
						taskFile.Position = 0;
						taskFile.Write(taskParams.ToNameValueLines().ToSingleLine<string>().ToUtf8());
					}
				}
			}

			// Mirror locks on the fixed name "_" instead of an account. Other tasks lock on the
			// first account of the list, or on an empty name when there is none.
			accountGuid = serverTaskType == StorageServerTasks.Mirror ? "_" : accountGuid.IsNullOrEmpty() ? string.Empty : accountGuid.Split(',')[0];

			if (ActivityManager.IsAccountLocked(accountGuid))
			{
				return false; // Account is currently locked for use by another task
			}

			keyWasSpecified = false;

			if (isSingleAccountTask)
			{
				// An AccountDir parameter overrides the folder the account manager would give for
				// the account.
				string accountDir = taskParams.GetValueOrDefault("AccountDir", AccountManager.GetAccountDirectory(accountGuid));

				// The account folder is missing. In a batch, that account is dropped and the rest
				// are rewritten with Attempt reset to 0, so "A,B,C" with A missing becomes "B,C".
				// A lone account's file is deleted. Delete tasks skip the error log here.
				if (!Directory.Exists(accountDir) && serverTaskType != StorageServerTasks.AccountCreate && serverTaskType != StorageServerTasks.QueueRemoteTask)
				{
					if (serverTaskType != StorageServerTasks.Delete)
					{
						Logger.Error(Resources.Cannot_perform_task_x_on_account_y_since_the_account_folder_does_not_exist, task, accountGuid);
					}

					if (taskParams["AccountGuid"].Contains(","))
					{
						List<string> accounts = taskParams["AccountGuid"].CSVtoList<string>();
						accounts.Remove(accountGuid);
						if (accounts.Count > 0)
						{
							lock (TaskFileLock)
							{
								taskFile.Position = 0;

								taskParams["AccountGuid"] = accounts.ToCSV();
								taskParams["Attempt"] = "0";

								taskFile.Write(taskParams.ToNameValueLines().ToSingleLine().ToUtf8());
								taskFile.SetLength(taskFile.Position);
								// The stream is closed here, so callers must not use taskFile
								// after this false result.
								taskFile.Close();
							}
						}
					}
					else
					{
						deleteTaskFile = true;
					}
					return false;
				}

				// A Key parameter is first tried as the password for the account's FixedKey. On
				// success, the data key is cached under the account Guid and the password bytes
				// under the SHA-1 hex of the Guid. Otherwise, a 64-character key (32 bytes as hex)
				// is loaded directly as the data key, but only when no key is cached yet.
				if (taskParams.TryGetValue("Key", out var keyText))
				{
					string accountSettingsPath = Renvinex.Utilities.Strings.Formatting.CombinePath(accountDir, "Settings.txt");

					AccountSettings accountSettings = AccountSettings.GetOrCreate(accountSettingsPath, accountGuid);

					byte[] dataKey;
					bool somethingchanged;

					byte[] pwdBytes = keyText.ToUtf8();

					if (SPUtils.TryGetDataKey(accountSettings.FixedKey, accountGuid, pwdBytes, out dataKey, out somethingchanged)) //keys match
					{
						keyWasSpecified = true;
						SSGlobals.DataKeyCache[accountGuid] = dataKey;
						SSGlobals.DataKeyCache[accountGuid.ToSHA1Hash().ToHex()] = pwdBytes;
					}
					else
					{
						if (keyText.Length == 64 && !SSGlobals.DataKeyCache.ContainsKey(accountGuid))
						{
							dataKey = keyText.HexToBytes();
							Logger.Warn("Directly loading data key from task file {0}", file.Name);
							keyWasSpecified = true;
							SSGlobals.DataKeyCache[accountGuid] = dataKey;
						}
						if (!keyWasSpecified)
						{
							Logger.Error(Resources.Invalid_encryption_key_supplied_in_task_file_x, file.Name);
						}
					}

					// The Key is removed from the file and the file is truncated to the new
					// content, whether or not the key was valid.
					taskParams.Remove("Key");

					taskFile.Position = 0;
					taskFile.Write(taskParams.ToNameValueLines().ToSingleLine().ToUtf8());
					taskFile.SetLength(taskFile.Position);
				}

				// Stays False when the file carried no Key, even if a key for the account is
				// already cached.
				taskParams[KEYWASSPECIFIED] = keyWasSpecified.ToString();
				taskParams[CURRENTACCOUNTDIR] = accountDir;
			}

			// parameters are parsable and task can be executed
			ActivityManager.QueuedActivity.Remove(file.Name);

			// A stale CurrentAccountGuid is removed when this pass resolved no account, so
			// ProcessTask never sees an account from an earlier pass.
			if (!Renvinex.Utilities.Strings.Formatting.IsNullOrEmpty(accountGuid))
			{
				taskParams[CURRENTACCOUNTGUID] = accountGuid;
			}
			else if (taskParams.ContainsKey(CURRENTACCOUNTGUID))
			{
				taskParams.Remove(CURRENTACCOUNTGUID);
			}

			return true;
		}

		/// <summary>
		/// Picks the background task class for the type and starts it through RunTaskAsync without
		/// waiting. Generation checks read CurrentAccountDir, which ProcessTaskParams sets for
		/// every per-account type used here: a generation of 3 or more picks the Gen3 class, and a
		/// missing Settings folder counts as generation 1. Exceptions thrown while starting go to
		/// the retry handling in the catch block.
		/// </summary>
		protected override void ProcessTask<T>(T task, FileStream taskFile, FileInformation file, string fileContent, Dictionary<string, string> taskParams)
		{
			StorageServerTasks serverTaskType = (StorageServerTasks)Enum.ToObject(typeof(StorageServerTasks), task.ToInt32(null));

			try
			{

				switch (serverTaskType)
				{
					case StorageServerTasks.QueueRemoteTask:
						QueueTaskOnRemoteServer(taskParams, taskFile, fileContent);
						break;

					case StorageServerTasks.AccountMove:
						// The move target is found by searching the whole file text,
						// case-insensitively. "storageserver" is checked before "storagevolume",
						// so a file mentioning both sends to a server.
						if (taskFile.ContentsAsString().ToLower().Contains("storageserver"))
						{
							RunTaskAsync(new MoveSend(taskFile));
						}
						else if (taskFile.ContentsAsString().ToLower().Contains("storagevolume"))
						{
							RunTaskAsync(new MoveToVolume(taskFile));
						}
						else
						{
							Logger.Warn(Resources.Please_specify_a_target_StorageServer_or_a_target_StorageVolume_in_the_AccountMove_task);
							taskParams["Status"] = Common.Enums.TaskStatus.Failed.ToString();
							RemoveTaskFile(taskFile, taskParams);
						}
						break;

					case StorageServerTasks.BackupSnapFinalise:
						RunTaskAsync(new Tasks.Gen3.Backup.BackupFinalise(taskFile));
						break;
					case StorageServerTasks.StubGlobalFiles:
						RunTaskAsync(new StubGlobalFiles(taskFile));
						break;
					case StorageServerTasks.GlobalSync:
						RunTaskAsync(new GlobalSync(taskFile));
						break;

					case StorageServerTasks.ArchiveFinalise:
						RunTaskAsync(new ArchiveFinalise(taskFile));
						break;


					case StorageServerTasks.Delete:
						RunTaskAsync(new Tasks.Delete(taskFile));
						break;

					case StorageServerTasks.Integrity:
						Tasks.BackgroundTask integrityTask;
						if (GetAccountGen(taskParams[CURRENTACCOUNTDIR]) >= 3)
						{
							integrityTask = new Tasks.Gen3.IntegrityCheck(taskFile);
						}
						else
						{
							integrityTask = new Tasks.Gen1.IntegrityCheck(taskFile);
						}					
						RunTaskAsync(integrityTask);
						break;

					case StorageServerTasks.DataVerification:
						RunTaskAsync(new DataVerification(taskFile));
						break;

					case StorageServerTasks.RollUp:
						// Without an account this runs the controller. With one it uses Gen1 when
						// settings are missing or older than generation 3, RollUp2 for generation
						// 3 with retention enabled, and Gen3 RollUp otherwise.
						if (!taskParams.ContainsKey("AccountGuid"))
						{
							RunTaskAsync(new RollupController(taskFile));
						}
						else
						{
							AccountSettings accountSettings = GetAccountSettingsOrDefault(taskParams[CURRENTACCOUNTDIR]);
							Tasks.BackgroundTask ruTask;
							if (accountSettings == null || accountSettings.Generation < 3)
							{
								ruTask = new Tasks.Gen1.RollUp(taskFile);
								
							}
							else
							{
								if (accountSettings.RetentionEnabled)
								{
									ruTask = new Tasks.Gen3.RollUp2(taskFile);
								}
								else
								{
									ruTask = new Tasks.Gen3.RollUp(taskFile);
								}
							}
							RunTaskAsync(ruTask);
						}
						break;

					case StorageServerTasks.HsmExport:
						RunTaskAsync(new HsmExport(taskFile));
						break;


					case StorageServerTasks.ConvertData:
						RunTaskAsync(new ConvertData(taskFile));
						break;

					case StorageServerTasks.AnalyseData:
						RunTaskAsync(new AnalyseIndexes(taskFile));
						break;

					case StorageServerTasks.Mirror:
						{
							// Only version 2 selects MirrorControllerV2. Any other setting value
							// runs the original controller.
							int mirrorControllerVersion = SSGlobals.Settings.MirrorControllerVersion;
							if (mirrorControllerVersion == 2)
							{
								RunTaskAsync(new MirrorControllerV2(taskFile));
							}
							else
							{
								RunTaskAsync(new MirrorController(taskFile));
							}
						}

						break;

					case StorageServerTasks.Restore:
						// A local restore starts only when ProcessTaskParams accepted a Key from
						// this file. Otherwise the file is failed and removed.
						bool keyWasSpecifiedBool = taskParams.GetValueOrDefault(KEYWASSPECIFIED, false);
						if (keyWasSpecifiedBool) //Account key was specified in task or session is available
						{
							Tasks.BackgroundTask restoreTask;
							if (GetAccountGen(taskParams[CURRENTACCOUNTDIR]) >= 3)
							{
								restoreTask = new Tasks.Gen3.Restore.RestoreLocal(taskFile);
							}
							else
							{
								restoreTask = new Tasks.Gen1.Restore.RestoreLocal(taskFile);
							}
							RunTaskAsync(restoreTask);
						}
						else //no key available to decrypt data
						{
							Logger.Error(Resources.The_encryption_key_should_be_specified_when_locally_restoring_files_for_account_x, taskParams[CURRENTACCOUNTGUID]);
							taskParams["Status"] = Common.Enums.TaskStatus.Failed.ToString();
							RemoveTaskFile(taskFile, taskParams);
						}
						break;

					case StorageServerTasks.MirrorRestoreController:
						RunTaskAsync(new MirrorRestoreController(taskFile));
						break;

					case StorageServerTasks.MirrorReceiveCatchup:
						RunTaskAsync(new MirrorReceiveCatchup(taskFile));
						break;

					case StorageServerTasks.MirrorNoMore:
						RunTaskAsync(new MirrorNoMore(taskFile));
						break;

					case StorageServerTasks.RestoreSnapNew:
						Tasks.BackgroundTask restoreSnapshotExport;						
						if (GetAccountGen(taskParams[CURRENTACCOUNTDIR]) >= 3)
						{
							restoreSnapshotExport = new Tasks.Gen3.Restore.RestoreSnapshotExport(taskFile);
						}
						else
						{
							restoreSnapshotExport = new Tasks.Gen1.Restore.RestoreSnapshotExport(taskFile);
						}
						RunTaskAsync(restoreSnapshotExport);
						break;

					case StorageServerTasks.BackupSnapAppend:
						Tasks.BackgroundTask backupSnapshotImportTask;
						if (GetAccountGen(taskParams[CURRENTACCOUNTDIR]) >= 3)
						{
							backupSnapshotImportTask = new Tasks.Gen3.Backup.BackupSnapshotImport(taskFile);
						}
						else
						{
							backupSnapshotImportTask = new Tasks.Gen1.Backup.BackupSnapshotImport(taskFile);
						}					
						RunTaskAsync(backupSnapshotImportTask);
						break;

					case StorageServerTasks.BackupSnapshotSend:
						RunTaskAsync(new BackupSnapshotSend(taskFile));
						break;


					case StorageServerTasks.BackupSnapPurge:
						Tasks.BackgroundTask backupPurgePartialTask;
						if (GetAccountGen(taskParams[CURRENTACCOUNTDIR]) >= 3)
						{
							backupPurgePartialTask = new Tasks.Gen3.Backup.BackupPurgePartial(taskFile);
						}
						else
						{
							backupPurgePartialTask = new Tasks.Gen1.Backup.BackupPurgePartial(taskFile);
						}
						RunTaskAsync(backupPurgePartialTask);
						break;

					case StorageServerTasks.ArchivePurge:
						RunTaskAsync(new ArchivePurgePartial(taskFile));
						break;

					case StorageServerTasks.CleanupSIS:
						RunTaskAsync(new CleanupSIS(taskFile));
						break;

					case StorageServerTasks.CreateBuckets:
						RunTaskAsync(new CreateBuckets(taskFile));
						break;


					case StorageServerTasks.SpeedTest:
						RunTaskAsync(new SPSpeedTest(taskFile));
						break;

					case StorageServerTasks.ManageSmallFiles:
						RunTaskAsync(new ManageSmallFiles(taskFile));
						break;

					case StorageServerTasks.CalcDiskFootprint:
						RunTaskAsync(new CalcDiskFootprint(taskFile));
						break;

					case StorageServerTasks.AccountConfigure:
						RunTaskAsync(new AttachAccount(taskFile));
						break;

					case StorageServerTasks.CopySend:
						RunTaskAsync(new CopySend(taskFile));
						break;

					case StorageServerTasks.CopyReceive:
						RunTaskAsync(new ImportIndexFiles(taskFile));
						break;

					case StorageServerTasks.AccountTaskController:
						RunTaskAsync(new AccountTaskController(taskFile));
						break;

					case StorageServerTasks.AccountDataErasure:
						RunTaskAsync(new DataErasureTask(taskFile));
						break;


					case StorageServerTasks.MalwareScan:
						RunTaskAsync(new MalwareScanTask(taskFile));
						break;

					case StorageServerTasks.MalwareScanDataAction:
						RunTaskAsync(new MalwareScanDataActionTask(taskFile));
						break;

					case StorageServerTasks.MergeAccount:
						RunTaskAsync(new MergeAccount(taskFile));
						break;

					default:
						Logger.Error(Resources.Unknown_task_x_on_account_y, serverTaskType, taskParams[CURRENTACCOUNTGUID]);
						taskParams["Status"] = Common.Enums.TaskStatus.Failed.ToString();
						RemoveTaskFile(taskFile, taskParams);
						break;
				}
			}
			catch (Exception ex)
			{
				// The attempt count comes from the file's Attempt value, with 0 when absent. Once
				// it passes MAX_TASK_ATTEMPTS, the file is removed with Status TimedOut and the
				// last error message.
				var attemptCount = taskParams.GetValueOrDefault("Attempt", 0) + 1;
				if (attemptCount > MAX_TASK_ATTEMPTS)
				{
					taskParams["Status"] = Common.Enums.TaskStatus.TimedOut.ToString();
					taskParams["Message"] = ex.Message.Replace(Environment.NewLine, ",");
					RemoveTaskFile(taskFile, taskParams);
				}
				else
				{
					if (serverTaskType == StorageServerTasks.QueueRemoteTask)
					{
						Logger.Warn(ex, Resources.Could_not_queue_task_x_on_remote_server_y, taskParams["Task"], taskParams["Server"], ex.Message);
					}
					else
					{
						var exMessage = ex.Message;
						if (attemptCount > 1)
						{
							exMessage += " (attempt " + attemptCount.ToString() + ")";
						}

						Logger.Error(ex, Resources.Could_not_start_task_x_on_account_y, task, taskParams.GetValueOrDefault(CURRENTACCOUNTGUID), exMessage);
					}

					// At debug level, every inner exception of an AggregateException (as thrown by
					// .Result on remote calls) is logged separately.
					if (Logger.IsDebugEnabled && ex is AggregateException e)
					{
						foreach (var innerEx in e.InnerExceptions)
						{
							Logger.Debug(innerEx);
						}
					}
					//retry a few times
					taskParams["Attempt"] = attemptCount.ToInvariantString();
					// Newlines become commas because each parameter is stored as one name=value
					// line.
					taskParams["Message"] = ex.Message.Replace(Environment.NewLine, ",");
					WriteTaskParameters(taskFile, taskParams);

					// Sets the file's last write time attempt² minutes ahead, so the wait grows
					// with each failure: attempt 1 gives 1 minute, 3 gives 9, and 13 gives 169.
					DateTime lastWriteTimeUtc = DateTime.UtcNow.AddMinutes(Math.Pow(attemptCount, 2));
					taskFile.GetHandleSafely().SetLastWriteTimeUtc(lastWriteTimeUtc);

					// The stream is closed under TaskFileLock and then disposed, leaving the
					// rewritten file in the queue for a later pass.
					lock (TaskFileLock)
					{
						taskFile.Close();
					}
					taskFile.Dispose();
				}
			}
		}

		/// <summary>
		/// Replaces the queued list with the dictionary that PreProcessTask built during this pass.
		/// When nothing was built, any old entries are cleared and the list is marked dirty.
		/// Replacing the list does not set IsDirty.
		/// </summary>
		protected override void PostProcessTasks(Dictionary<string, Common.Structs.ActivityItem> queuedActivity)
		{
			//refresh the list of scheduled tasks after processing
			if (queuedActivity != null)
			{
				ActivityManager.QueuedActivity = queuedActivity;
			}
			else if (ActivityManager.QueuedActivity.Count > 0)
			{
				ActivityManager.QueuedActivity.Clear();
				ActivityManager.IsDirty = true;
			}
		}

		/// <summary>
		/// Returns None for QueueRemoteTask, but only when T is StorageServerTasks, since Equals
		/// compares boxed values. Other values are divided by 10 until they are 29 or less: 12
		/// stays 12, 123 becomes 12, and 305 becomes 30 and then 3.
		/// </summary>
		protected override ActivityType TaskToActivity<T>(T task)
		{
			if (task.Equals(StorageServerTasks.QueueRemoteTask))
			{
				return ActivityType.None;
			}
			int activity = task.ToInt32(null);
			for (; activity > 29; activity /= 10) ;
			return (ActivityType)activity;
		}

		/// <summary>
		/// Returns 1 when the account folder does not exist. Otherwise it returns the Generation
		/// from the account's Settings.txt.
		/// </summary>
		private int GetAccountGen(string accountDir)
		{
			AccountSettings accountSettings = GetAccountSettingsOrDefault(accountDir);

			if (accountSettings == null)
			{
				return 1;
			}
			else
			{
				return accountSettings.Generation;
			}
		}

		/// <summary>
		/// Returns null only when the folder is missing. Otherwise settings come from Settings.txt
		/// through AccountSettings.GetOrCreate, with no account Guid given.
		/// </summary>
		private AccountSettings GetAccountSettingsOrDefault(string accountDir)
		{
			if (!Directory.Exists(accountDir))
			{
				return null;
			}
			string accountSettingsPath = Renvinex.Utilities.Strings.Formatting.CombinePath(accountDir, "Settings.txt");

			AccountSettings accountSettings = AccountSettings.GetOrCreate(accountSettingsPath, null);

			return accountSettings;
		}


		/// <summary>
		/// Starts ExecuteWorker for the task on the long-running scheduler and returns its Task.
		/// ExecuteWorker catches every exception, so that Task does not carry failures. The methods
		/// here ignore it.
		/// </summary>
		public Task RunTaskAsync(Tasks.BackgroundTask task)
		{
			// We suppress async flow, because we do not wany the thread's CGR to be used in LongRunningTaskScheduler
			using (AsyncFlowControl _ = ExecutionContext.SuppressFlow())
			{
				var t = LongRunningTaskScheduler.Factory.StartNew(ExecuteWorker, task, CancellationToken.None);

				return t;
			}
		}

		/// <summary>
		/// Also drops the file from the queued activity and marks that list dirty, but only when
		/// the base class reports the file was removed.
		/// </summary>
		public bool RemoveTaskFile(string fileName)
		{
			if (base.RemoveTaskFile(fileName))
			{
				ActivityManager.QueuedActivity.Remove(fileName);
				ActivityManager.IsDirty = true;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Acts only on ConvertData files. Precondition: taskParams must contain AccountGuid.
		/// Accounts without LocalSettings.txt, or whose stage is Pending or Complete, are left
		/// alone.
		/// </summary>
		public override void CleanupCanceledQueuedTask(string fileName, Dictionary<string, string> taskParams)
		{
			//Integrity should cleanup files being converted to Salt. Check if this is a conversion task, and if it is, then check the local settings to see if the conversion was canceled.
			if (Path.GetExtension(fileName).SameText("." + StorageServerTasks.ConvertData.ToString()))
			{
				var guids = taskParams["AccountGuid"].Split(',');
				foreach (var guid in guids)
				{
					var accountDir = AccountManager.GetAccountDirectory(guid);
					var localSettingsPath = Renvinex.Utilities.Strings.Formatting.CombinePath(accountDir, "LocalSettings.txt");
					if (File.Exists(localSettingsPath))
					{
						LocalSettings localSettings = LocalSettings.GetOrCreate(localSettingsPath, guid);
						if (localSettings.ConversionStage != ConversionStage.Pending && localSettings.ConversionStage != ConversionStage.Complete)
						{
							localSettings.ConversionStage = ConversionStage.Pending;
							localSettings.SaveToFile(localSettingsPath);
							Logger.Info("Conversion has been canceled; Queuing Integrity Check to clean up partially converted files");
							// Queued by account Guid, so the file is named "<guid>.Integrity" and
							// a repeated cancel for the same account maps to the same file name.
							QueueTask(StorageServerTasks.Integrity, guid, new Dictionary<string, string>
							{
								{ "CheckCRCs", "false" },
								{ "CheckPatches", "false" },
								{ "FixErrors","true" },
								{ "InitiatedBy", "Conversion: Conversion was canceled" }
							});
						}
					}
				}
			}
		}

		/// <summary>
		/// Runs a background task on the scheduler thread and disposes it when it finishes. A
		/// failure from Execute is stored on the task as AmbientException instead of being thrown.
		/// Objects that are not background tasks are ignored, and the outer catch only logs errors
		/// such as those from Dispose.
		/// </summary>
		private void ExecuteWorker(object taskObject)
		{
			try
			{
				if (taskObject is Tasks.BackgroundTask booTask)
				{
					using (booTask)
					{
						try
						{
							booTask.Execute();
						}
						catch (Exception ex)
						{
							if (ex is OutOfMemoryException)
							{
								// After an out-of-memory failure, pooled buffers are dropped and
								// the large object heap is compacted, so memory is freed before
								// other tasks run.
								Renvinex.Utilities.GCUtils.BufferManager.Clear();
								Renvinex.Utilities.GCUtils.BufferManager.CollectAndCompactLoh();
							}
							booTask.AmbientException = ex;
						}
					}
				}
			}
			catch (Exception e)
			{
				Logger.Error(e, Resources.Exception_while_executing_task_e, taskObject);
			}
		}
	}
}
