/*
 * Shared base for storage-server tasks: it binds a task to an account folder, loads Settings.txt
 * and LocalSettings.txt, recovers the account data key, tracks progress and rate, and routes
 * logging and telemetry. Initialise resolves the account. Execute logs the account in with the
 * ActivityManager and applies the blocking rules. Derived classes then work through the lazily
 * created folders and the data-index and progress helpers. Dispose logs out, zeroes the key, saves
 * local settings and closes telemetry. Status polls on other threads read the progress counters,
 * so concurrent updates go through Interlocked. Further helpers rebuild the data index, find
 * orphan files, import HSM folders and queue follow-up tasks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Garmevan.StoragePlatform.Comm.Sys.Accounts;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Events;
using Garmevan.StoragePlatform.Common.Exceptions;
using Garmevan.StoragePlatform.Common.Structs;
using Garmevan.StoragePlatform.Indexing;
using Index = Garmevan.StoragePlatform.Indexing.Index;
using Garmevan.StoragePlatform.Indexing.Gen3;
using Garmevan.StoragePlatform.StorageServer.Interface;
using Garmevan.StoragePlatform.StorageServer.SingleInstanceStorage;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Renvinex.StoragePlatform.Indexing;
using Renvinex.Utilities;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.FileSystem;
using Renvinex.Utilities.Strings;
using Renvinex.Utilities.Streams;
using Thumbprint = Renvinex.StoragePlatform.Indexing.Thumbprint;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Concurrency;
using Renvinex.Utilities.Compression;
using Renvinex.Utilities.Platform;
using Renvinex.Utilities.Settings;
using ByteOrderConverter = Renvinex.Utilities.ByteOrderConverter;
using IndexEntry = Garmevan.StoragePlatform.Indexing.IndexEntry;

namespace Garmevan.StoragePlatform.StorageServer.Tasks
{
	public abstract partial class Base : IActivityQueryable, IDisposable, IProgress
	{
		/// <summary>
		/// Sample point for rate calculation: a progress position and the UTC time it was seen.
		/// Both properties are settable so the newest marker can be moved forward in place instead
		/// of adding another one.
		/// </summary>
		private class ActivityMarker
		{
			public ActivityMarker(long position, DateTime timeStamp)
			{
				Position = position;
				TimeStamp = timeStamp;
			}

			public long Position { get; set; }
			public DateTime TimeStamp { get; set; }
		}

		/// <summary>
		/// Rollback amount of 4,096 bytes, available to derived classes when resuming.
		/// </summary>
		protected const long RESUME_ROLLBACK_SIZE = 4 * 1024;
		/// <summary>
		/// Per-task limit used by LogBounded: the first 49 bounded messages go out at their own
		/// level and later ones at Debug.
		/// </summary>
		private const int MAX_ERRORS = 50;
		/// <summary>
		/// Shared by all Base instances and bumped with Interlocked.Increment in the constructor,
		/// so each task gets a distinct taskIndex for its TaskLogger.
		/// </summary>
		private static int taskCounter;

		/// <summary>
		/// Cancellation for the whole task. Terminated reads and sets it, and ConcurrencyOptions
		/// hands its token to parallel loops.
		/// </summary>
		public CancellationTokenSource CancellationTokenSource = new CancellationTokenSource();

		/// <summary>
		/// Start of the task in UTC, set when the object is created. Dispose uses it for the
		/// duration in the done message and treats null as zero.
		/// </summary>
		internal DateTime? TaskStartTime = DateTime.UtcNow;

		protected ActivityType activityType = ActivityType.StorageServerBusy;
		protected internal string message = Properties.Resources.Logging_in;
		protected readonly ActivityManager activityManager = ActivityManager.Instance;

		internal Guid SmallFileTaskId = Guid.Empty;

		/// <summary>
		/// Rate markers for bytes and items. They are recreated with capacity ActivityRatePeriod +
		/// 1 whenever the period is set, and that capacity caps how many samples GetTransferSpeed
		/// and GetItemsRate keep.
		/// </summary>
		private List<ActivityMarker> dataRateMarkers;
		private List<ActivityMarker> itemRateMarkers;
		/// <summary>
		/// Rate window in seconds. Markers spanning more than this period plus 5 seconds lose their
		/// oldest sample.
		/// </summary>
		private int activityRatePeriod;
		private readonly int taskIndex;
		private readonly Lazy<TaskScheduler> taskScheduler;
		private string accountDir;
		protected string accountGuid;
		protected AccountSettings accountSettings;
		private string backupDir;
		private string remoteFilesDir;
		private string briefDir;
		private string dataDir;
		protected internal byte[] dataKey;
		/// <summary>
		/// Progress position read by status queries on other threads. Writers that may run
		/// concurrently use Interlocked, and GetStatus reads it with Interlocked.Read.
		/// </summary>
		protected long dataPosition;
		protected bool exclusiveTask;
		private string globalDataDir;
		protected internal bool isBlocked;
		protected long itemPosition;
		/// <summary>
		/// Subtracted from the last marker's position when computing the average rate since
		/// ProgressStartTime for the ETA. StartProgress and StopProgress reset it to zero.
		/// </summary>
		protected long totalRateOffset;
		private string itemUnit;
		private int errorLogCount;
		protected LocalSettings localSettings;
		protected NLog.Logger logger;
		protected internal ITaskLogger taskLogger;
		private bool newIndexStarted;
		/// <summary>
		/// Sum of the sizes of client indexes already completed by ClientIndexProgress. It is added
		/// to each per-index byte count so progress keeps rising across indexes.
		/// </summary>
		protected long positionOffset;
		private bool progressItemsNotSize;
		private List<ActivityType> prohibitedConcurrentTasks;
		protected bool showPosition;
		private bool showProgressRate;
		protected bool showProgressSpeed;
		/// <summary>
		/// Cached small-file threshold; null until SmallFileThreshold is first read.
		/// </summary>
		protected long? smallFileThreshold;
		protected bool speedItemsNotSize;
		protected long total;
		protected bool skipAfterTaskScripts;
		protected Guid taskID;
		protected readonly ISSFactory ssFactory;
		private ISSTaskManager ssTaskManager;
		private ScriptTaskContext? scriptContext;
		protected byte[] verifiedUserKey;
		protected string taskKey;
		protected string secondaryTaskKey;
		protected bool RebuildingDataIndex;
		/// <summary>
		/// Application Insights operation started by StartTelemetryOperation and completed in
		/// Dispose; null when no operation is running.
		/// </summary>
		protected IOperationHolder<DependencyTelemetry> telemetryHolder;

		/// <summary>
		/// Set when anything failed. It switches the done message to Warn and marks the telemetry
		/// operation as unsuccessful.
		/// </summary>
		public bool EncounteredErrors { protected get; set; }

		/// <summary>
		/// When false, AdvancePositionThreadSafe and AdvanceItemPositionThreadSafe do not throw on
		/// cancellation. StartProgress sets it and StopProgress turns it back on.
		/// </summary>
		private bool AllowCancellation { get; set; }

		/// <summary>
		/// Gets task Manager for use by derived classes. The value of ssTaskManager member is
		/// updated lazily.
		/// </summary>
		protected ISSTaskManager TaskManager
		{
			get
			{
				if (ssTaskManager == null)
				{
					ssTaskManager = this.ssFactory.CreateTaskManager<ISSTaskManager>();
				}

				return ssTaskManager;
			}
		}

		/// <summary>
		/// Uses the process-wide SSFactory. The other constructor accepts any ISSFactory.
		/// </summary>
		protected Base() : this(SSFactory.Instance)
		{
		}

		/// <summary>
		/// Setting ActivityRatePeriod here also creates the two marker lists. StartProgress and
		/// GetTransferSpeed use those lists without null checks, so every constructor path must run
		/// this line.
		/// </summary>
		protected Base(ISSFactory ssFactory)
		{
			this.ssFactory = ssFactory;
			taskIndex = Interlocked.Increment(ref taskCounter);
			taskScheduler = new Lazy<TaskScheduler>(GetTaskScheduler);
			ActivityRatePeriod = SSGlobals.Settings.ActivityRatePeriod;
			taskID = Guid.NewGuid();
		}

		public Guid TaskID
		{
			get { return taskID; }
		}

		public bool SkipDoneMessage { protected internal get; set; }
		public Exception AmbientException { get; set; }
		protected long BytesPerSec { get; private set; }
		protected DateTime ProgressStartTime { get; set; }

		#region IActivityQueryable Members

		public long DataPosition
		{
			get { return dataPosition; }
		}

		public long Total
		{
			get { return total; }
		}

		public string MessagePrefix { get; set; }

		/// <summary>
		/// Maps onto the cancellation source: assigning true cancels and assigning false does
		/// nothing, so a terminated task cannot be revived.
		/// </summary>
		public bool Terminated
		{
			get { return CancellationTokenSource.IsCancellationRequested; }
			set
			{
				if (value)
				{
					CancellationTokenSource.Cancel();
				}
			}
		}

		/// <summary>
		/// Throws ApplicationException when Settings.txt was not loaded. Members that can run
		/// without settings read the accountSettings field with their own null checks.
		/// </summary>
		protected AccountSettings AccountSettings
		{
			get
			{
				if (accountSettings == null)
				{
					throw new ApplicationException("Unable to load account settings");
				}

				return accountSettings;
			}
		}

		/// <summary>
		/// On first use this builds &lt;account&gt;/Data. Only when the directory has just been
		/// created does it also make the 256 two-hex-digit bucket folders, advancing dataPosition
		/// once per folder.
		/// </summary>
		public string DataDir
		{
			protected get
			{
				if (Formatting.IsNullOrEmpty(dataDir))
				{
					dataDir = Formatting.CombinePath(accountDir, "Data");
					if (!Directory.Exists(dataDir))
					{
						Directory.CreateDirectory(dataDir);
						DoCreateBuckets(dataDir, 1);
					}
				}

				return dataDir;
			}
			set { dataDir = value; }
		}

		/// <summary>
		/// True only when settings are loaded and single-instance storage is disabled or set to
		/// DataNotShared; with no settings it reports false.
		/// </summary>
		public bool GlobalDataDisabled
		{
			get
			{
				return accountSettings != null &&
					(accountSettings.SisDisabled || accountSettings.SisBehaviour == SisBehaviour.DataNotShared);
			}
		}

		/// <summary>
		/// Global data lives in a ".Global" folder beside the account directory, so accounts under
		/// the same parent share it. Returns null when GlobalDataDisabled.
		/// </summary>
		public string GlobalDataDir
		{
			get
			{
				if (GlobalDataDisabled)
				{
					return null;
				}

				if (Formatting.IsNullOrEmpty(globalDataDir))
				{
					globalDataDir = Formatting.CombinePath(Path.GetDirectoryName(accountDir), ".Global");
					Directory.CreateDirectory(globalDataDir);
				}

				return globalDataDir;
			}
		}

		/// <summary>
		/// Lazily resolves and creates &lt;account&gt;/Backups. Assigning AccountDir clears this
		/// cache so the next read uses the new root.
		/// </summary>
		protected internal string BackupDir
		{
			get
			{
				if (Formatting.IsNullOrEmpty(backupDir))
				{
					backupDir = Formatting.CombinePath(accountDir, "Backups");
					Directory.CreateDirectory(backupDir);
				}

				return backupDir;
			}
			set { backupDir = value; }
		}

		/// <summary>
		/// Same lazy pattern for &lt;account&gt;/Files, whose files CalcAgentRemoteFilesSize
		/// counts.
		/// </summary>
		protected internal string RemoteFilesDir
		{
			get
			{
				if (Formatting.IsNullOrEmpty(remoteFilesDir))
				{
					remoteFilesDir = Formatting.CombinePath(accountDir, "Files");
					Directory.CreateDirectory(remoteFilesDir);
				}

				return remoteFilesDir;
			}
			set { remoteFilesDir = value; }
		}

		/// <summary>
		/// Same lazy pattern for &lt;account&gt;/BriefCase.
		/// </summary>
		protected string BriefDir
		{
			get
			{
				if (Formatting.IsNullOrEmpty(briefDir))
				{
					briefDir = Formatting.CombinePath(accountDir, "BriefCase");
					Directory.CreateDirectory(briefDir);
				}

				return briefDir;
			}
		}

		public string AccountGuid
		{
			get { return accountGuid; }
			// Besides storing the GUID, a well-formed GUID triggers key loading. A cached data key
			// is reused; otherwise SSUtils.TryGetDataKey is tried against the account directory.
			// On success the key is cached under the GUID and a second entry under the hex SHA-1
			// of the GUID. Failures are only logged at Trace, so callers cannot rely on dataKey
			// being usable after this setter; CheckDataKey is the checked path.
			set
			{
				accountGuid = value;
				if (accountGuid != null && Renvinex.Utilities.Strings.Comparison.IsGuid(accountGuid))
				{
					if (SSGlobals.DataKeyCache.ContainsKey(accountGuid))
					{
						dataKey = SSGlobals.DataKeyCache[accountGuid];
					}
					else
					{
						try
						{
							byte[] userKey = Conversion.ToUtf8("password");
							if (SSUtils.TryGetDataKey(accountGuid, userKey, out dataKey, accountDir))
							{
								SSGlobals.DataKeyCache[accountGuid] = dataKey.Range(0);
								SSGlobals.DataKeyCache[Renvinex.Utilities.Strings.Conversion.ToHex(
									Renvinex.Utilities.Strings.Conversion.ToSHA1Hash(accountGuid))] = userKey;
							}
						}
						catch (Exception ex)
						{
							LogException(NLog.LogLevel.Trace, ex.Message, ex);
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns group + GroupAccountSeparator + name when both keys exist in Settings.txt (e.g.
		/// group Sales and name Acct1), otherwise the GUID.
		/// </summary>
		protected internal virtual string GroupAccountName
		{
			get
			{
				string accountGroup, accountName;

				return accountSettings != null && accountSettings.TryGetValue("AccountGroup", out accountGroup) &&
					accountSettings.TryGetValue("AccountName", out accountName)
						? accountGroup + Globals.GroupAccountSeparator + accountName
						: AccountGuid;
			}
		}

		/// <summary>
		/// Gets mutable, task-specific context for logging
		/// </summary>
		protected Dictionary<string, object> LogContext
		{
			get { return TaskLogger.LogContext; }
		}

		/// <summary>
		/// Reads the global setting once and lets a non-empty "SmallFileThreshold" account setting
		/// override it. The global value is passed to Conversion.ToLong as its second argument. The
		/// result is cached for the rest of the task.
		/// </summary>
		protected long SmallFileThreshold
		{
			get
			{
				if (smallFileThreshold == null)
				{
					smallFileThreshold = SSGlobals.Settings.SmallFileThreshold;
					string value;
					if (accountSettings != null && accountSettings.TryGetValue("SmallFileThreshold", out value) &&
						!string.IsNullOrEmpty(value))
					{
						smallFileThreshold = Conversion.ToLong(value, smallFileThreshold.Value);
					}
				}

				return smallFileThreshold.Value;
			}
		}

		/// <summary>
		/// Name from Settings.txt, or the GUID when settings or the key are missing.
		/// </summary>
		public string AccountName
		{
			get
			{
				string accountName;

				return accountSettings != null && accountSettings.TryGetValue("AccountName", out accountName)
					? accountName
					: AccountGuid;
			}
		}

		public int? AccountId
		{
			get { return accountSettings?.AccountId; }
		}

		/// <summary>
		/// Reports "UNKNOWN" rather than null when no group is known.
		/// </summary>
		public string AccountGroup
		{
			get
			{
				string accountGroup;

				return accountSettings != null && accountSettings.TryGetValue("AccountGroup", out accountGroup)
					? accountGroup
					: "UNKNOWN";
			}
		}

		public int? GroupId
		{
			get { return accountSettings?.GroupId; }
		}

		/// <summary>
		/// Always empty for this class.
		/// </summary>
		public string PeerServer
		{
			get { return string.Empty; }
		}

		/// <summary>Lets no other task run on the account beside this one, except the given kinds.</summary>
		protected void ProhibitAllTasksExcept(params ActivityType[] allowed)
		{
			// Rebuilds the list from scratch: every ActivityType except the three login states and
			// the allowed kinds. Earlier additions are discarded.
			ProhibitedConcurrentTasks.Clear();
			ProhibitedConcurrentTasks.AddRange(Enum.GetValues(typeof(ActivityType)).Cast<ActivityType>()
				.Where(type => type != ActivityType.NotLoggedIn && type != ActivityType.Unknown && type != ActivityType.LoggedIn && !allowed.Contains(type)));
		}

		/// <summary>
		/// Created empty on first read. Callers mutate the returned list directly, as
		/// RebuildDataIndex does when it lends its integrity-check slot to a child task.
		/// </summary>
		public List<ActivityType> ProhibitedConcurrentTasks
		{
			get
			{
				if (prohibitedConcurrentTasks == null)
				{
					prohibitedConcurrentTasks = new List<ActivityType>(0);
				}
				return prohibitedConcurrentTasks;
			}
		}

		public bool ExclusiveTask
		{
			get { return exclusiveTask; }
			internal set { exclusiveTask = value; }
		}

		/// <summary>
		/// Status poll for the activity view. Besides reporting position, total and message, it
		/// checks disk space for tasks that verify it. It terminates this task, without throwing,
		/// once the volume falls below the minimum free space.
		/// </summary>
		public void GetStatus(out long pos, out long tot, out bool itemsNotSize, out string msg)
		{
			if (!Terminated && ShouldVerifyDiskCapacity() && VerifyDiskCapacity(false))
			{
				Terminate(false);
			}
			// Only the position is read atomically; total, flag and message are read as plain
			// fields. MessagePrefix is prepended when set.
			pos = Interlocked.Read(ref dataPosition);
			tot = total;
			itemsNotSize = progressItemsNotSize;

			if (Formatting.IsNullOrEmpty(MessagePrefix))
			{
				msg = message;
			}
			else
			{
				msg = MessagePrefix + message;
			}
		}

		/// <summary>
		/// Key used to group tasks; defaults to the account GUID when no task key was assigned.
		/// </summary>
		public virtual string TaskKey
		{
			get { return taskKey ?? AccountGuid; }
		}

		public virtual string SecondaryTaskKey
		{
			get { return secondaryTaskKey; }
		}

		public virtual bool Hidden
		{
			get { return false; }
		}

		public bool HideTelemetry { get; set; }

		public bool ShowPosition
		{
			get { return showPosition; }
		}

		public bool ShowProgressSpeed
		{
			get { return showProgressSpeed; }
		}

		public DateTime? StartTime
		{
			get { return TaskStartTime; }
			set { TaskStartTime = value; }
		}

		protected virtual string LoggerName
		{
			get { return null; }
		}

		/// <summary>
		/// Only cancels. removeFromQueue is not used by this implementation; overrides receive it.
		/// </summary>
		public virtual void Terminate(bool removeFromQueue)
		{
			if (Logger.IsDebugEnabled)
				LogDebug("Terminating {0} for account {1}", GetTaskDescription(), AccountGuid);
			Terminated = true;
		}

		/// <summary>
		/// Logs a non-empty reason at Info before the normal termination.
		/// </summary>
		public virtual void Terminate(bool removeFromQueue, string reason)
		{
			if (!Formatting.IsNullOrEmpty(reason))
			{
				LogInfo(reason);
			}

			Terminate(removeFromQueue);
		}

		/// <summary>
		/// Keeps cancelling any IsolatedDataVerification task on the same account until none
		/// remains or this task is itself terminated. The first pass logs a reason on the other
		/// task; later passes terminate it without one. The one-second wait is on this task's own
		/// cancellation handle, so terminating this task ends the wait at once. removeFromQueue is
		/// true only when this task is itself a data verification.
		/// </summary>
		public void TerminateDataVerificationIfRunning()
		{
			bool removeFromQueue = activityType == ActivityType.DataVerification ||
				activityType == ActivityType.BackgroundDataVerification;

			var waitHandle = CancellationTokenSource.Token.WaitHandle;
			bool warnOnce = false;

			while (!Terminated)
			{
				var activityList = activityManager.GetAccountActivityList(AccountGuid);
				var activeDataVerifications = activityList?.FirstOrDefault(a =>
					a.Activity.ActivityType == ActivityType.IsolatedDataVerification);
				if (activeDataVerifications == null)
				{
					return;
				}

				if (!warnOnce)
				{
					string reason = Formatting.FormatWith("preference given to {0}", GetTaskDescription());
					if (logger.IsDebugEnabled)
						LogDebug("Terminating {0}, {1}", activeDataVerifications.Task.GetTaskDescription(), reason);
					activeDataVerifications.Task.Terminate(removeFromQueue, "Terminated; " + reason);
					warnOnce = true;
				}
				else
				{
					activeDataVerifications.Task.Terminate(removeFromQueue);
				}

				waitHandle.WaitOne(1000);
			}
		}

		public virtual void AddAccountToBatch(string guid)
		{
		}

		#endregion

		/// <summary>
		/// Builds the " at &lt;rate&gt;/sec, &lt;eta&gt; remaining" status suffix from a sliding
		/// window of position samples. Samples are at least 500 ms apart, the window holds at most
		/// ActivityRatePeriod + 1, and it drops its oldest one when it spans more than the period
		/// plus 5 s. Example: a 10 s period allows 11 samples and a 15,000 ms span; 5,000,000 bytes
		/// between first and last sample over 2,500 ms give 2,000,000 bytes/sec. Returns empty with
		/// no total.
		/// </summary>
		public virtual string GetTransferSpeed()
		{
			if (total == 0)
			{
				return string.Empty;
			}

			DateTime now = DateTime.UtcNow;
			var bytesProcessed = Interlocked.Read(ref dataPosition);
			var currentItemPosition = Interlocked.Read(ref itemPosition);
			// In item mode with no item count reported yet, dataPosition stands in as the item
			// position.
			if (currentItemPosition == 0 && speedItemsNotSize)
			{
				currentItemPosition = bytesProcessed;
			}

			// The first call only seeds the windows. In size mode with no item progress it returns
			// nothing, since one sample gives no rate.
			if (dataRateMarkers.Count == 0)
			{
				dataRateMarkers.Add(new ActivityMarker(bytesProcessed, now));
				if (speedItemsNotSize || currentItemPosition > 0)
				{
					itemRateMarkers.Add(new ActivityMarker(currentItemPosition, now));
				}
				else
				{
					return string.Empty;
				}
			}

			ActivityMarker last = dataRateMarkers.Last();
			long bytesSinceLastMarker = bytesProcessed - last.Position;

			// Just overwrite the last marker if bytes processed is unchanged or last marker is <500ms behind
			if (bytesSinceLastMarker <= 0 || (now - last.TimeStamp).TotalMilliseconds < 500)
			{
				last.Position = bytesProcessed;
				last.TimeStamp = now;

				// Without a second distinct sample no byte rate can be computed, so size mode
				// returns empty here.
				if (!speedItemsNotSize && dataRateMarkers.Count == 1)
				{
					return string.Empty;
				}
			}
			else
			{
				// The ActivityRatePeriod setter fixed the list capacity at period + 1, so Count ==
				// Capacity means the window is full.
				if (dataRateMarkers.Count == dataRateMarkers.Capacity)
				{
					// We want a maximum number of sampling points within the sampling period, so when the list is full
					// then remove the first item, irrespective of the time since
					dataRateMarkers.RemoveAt(0);
				}
				last = new ActivityMarker(bytesProcessed, now);
				dataRateMarkers.Add(last);
			}

			ActivityMarker first = dataRateMarkers[0];

			// remove items below rate period
			double actualPeriodMs = (last.TimeStamp - first.TimeStamp).TotalMilliseconds;
			// Only one sample is dropped per call, so an overlong window shrinks over several
			// calls.
			if (actualPeriodMs > (activityRatePeriod + 5) * 1000)
			{
				dataRateMarkers.RemoveAt(0);
			}

			// Less than 20 ms between oldest and newest sample is too short to divide by, so only
			// the fixed-interval figure below may be shown.
			if (actualPeriodMs < 20)
			{
				if (showProgressRate && bytesSinceLastMarker == 0)
				{
					// Treats all bytes as processed within 20 ms, e.g. 1,000 bytes / 0.02 = 50,000
					// per second.
					long rateThresh = (long)(bytesProcessed / 0.02);
					return speedItemsNotSize
						? Formatting.FormatWith(" at {0}/sec",
							Formatting.IsNullOrEmpty(itemUnit) ? rateThresh.ToString("N0") : rateThresh.QuantStr(itemUnit))
						: Formatting.FormatWith(" at {0}/sec", Formatting.ToSizeString(rateThresh, true));
				}

				return string.Empty;
			}

			// Windowed rate: position change between oldest and newest sample, per second.
			double dataRateSecs = 1000.0 * (last.Position - first.Position) / actualPeriodMs;

			string eta = string.Empty;
			// An ETA needs unfinished work, a positive windowed rate and more than five samples.
			if (bytesProcessed < total && dataRateSecs > 0 && dataRateMarkers.Count > 5)
			{
#pragma warning disable 692
				// The ETA uses the average rate since ProgressStartTime, less totalRateOffset, not
				// the windowed rate. E.g. 400,000 bytes in 20 s is 20,000/s; with total 1,000,000
				// the remaining 600,000 bytes give 30 s, and the int cast drops fractions.
				double instantRate = ((last.Position - totalRateOffset) * 1000.0) / (last.TimeStamp - this.ProgressStartTime).TotalMilliseconds;
#pragma warning restore 692
				TimeSpan estimate = new TimeSpan(0, 0, 0, (int)((total * 1.0 - bytesProcessed) / instantRate));
				eta = ", " + estimate.TimePeriodEstimate() + Properties.Resources.remaining;
			}

			// With the rate display off only the ETA is returned.
			if (!showProgressRate)
			{
				return eta;
			}

			// Item mode reports the item rate from its own window, kept by GetItemsRate with 950
			// ms spacing.
			if (speedItemsNotSize)
			{
				if (currentItemPosition > 0)
				{
					BytesPerSec = (long)GetItemsRate(currentItemPosition, now);
					return Formatting.FormatWith(" at {0}/sec{1}",
						Formatting.IsNullOrEmpty(itemUnit) ? BytesPerSec.ToString("N0") : BytesPerSec.QuantStr(itemUnit), eta);
				}
				return string.Empty;
			}

			BytesPerSec = (long)dataRateSecs;
			// Rates below 100 per second are not shown.
			if (dataRateSecs < 0 || BytesPerSec < 100)
			{
				return string.Empty;
			}

			// Item mode has already returned by this point, so the size format is the one used.
			string msg = speedItemsNotSize
				? Formatting.IsNullOrEmpty(itemUnit) ? BytesPerSec.ToString("N0") : BytesPerSec.QuantStr(itemUnit)
				: Formatting.ToSizeString(BytesPerSec, true);
			return Formatting.FormatWith(" at {0}/sec{1}", msg, eta);
		}

		/// <summary>
		/// Same sliding-window scheme as GetTransferSpeed but over itemPosition, with samples at
		/// least 950 ms apart. Returns 0 while only one sample exists. E.g. 120 items between
		/// samples 3,000 ms apart give 40 items/sec. GetTransferSpeed casts the result into
		/// BytesPerSec.
		/// </summary>
		protected double GetItemsRate(long currentItemPosition, DateTime now)
		{
			if (itemRateMarkers.Count == 0)
			{
				itemRateMarkers.Add(new ActivityMarker(currentItemPosition, now));
				return 0;
			}

			ActivityMarker last = itemRateMarkers.Last();
			long bytesSinceLastMarker = currentItemPosition - last.Position;

			// Just overwrite the last marker if bytes processed is unchanged or last marker is <950ms behind
			if (bytesSinceLastMarker <= 0 || (now - last.TimeStamp).TotalMilliseconds < 950)
			{
				last.Position = currentItemPosition;
				last.TimeStamp = now;

				if (itemRateMarkers.Count == 1)
				{
					return 0;
				}
			}
			else
			{
				if (itemRateMarkers.Count == itemRateMarkers.Capacity)
				{
					// We want a maximum number of sampling points within the sampling period, so when the list is full
					// then remove the first item, irrespective of the time since
					itemRateMarkers.RemoveAt(0);
				}
				last = new ActivityMarker(currentItemPosition, now);
				itemRateMarkers.Add(last);
			}

			ActivityMarker first = itemRateMarkers[0];
			double interval = (last.TimeStamp - first.TimeStamp).TotalMilliseconds;

			// remove items below rate period
			if (interval > (activityRatePeriod + 5) * 1000)
			{
				itemRateMarkers.RemoveAt(0);
			}

			return 1000.0 * (last.Position - first.Position) / interval;
		}

		public BaseEventArgs EventArgs { get; set; }

		/// <summary>
		/// Tear-down runs in a fixed order: dispose a created scheduler, log AmbientException by
		/// kind, log the account out, zero the data key, save LocalSettings.txt, then write the
		/// done message and close telemetry. The log context is refreshed without overwriting the
		/// Account entry, so the done message keeps the label used during the task.
		/// </summary>
		public virtual void Dispose()
		{
			if (taskScheduler != null && taskScheduler.IsValueCreated)
			{
				var d = taskScheduler.Value as IDisposable;
				if (d != null)
				{
					d.Dispose();
				}
			}

			// An ObjectDisposedException after termination is treated as part of cancelling and is
			// not logged.
			if (AmbientException != null && !(AmbientException is ObjectDisposedException && Terminated))
			{
				var locked = AmbientException as AccountLockedException;
				if (locked != null)
				{
					LogException(NLog.LogLevel.Warn, locked.Message, locked);
				}
				else
				{
					var baseException = AmbientException.GetBaseException();
					// An IOException whose root is an argument, socket or Win32 error is logged as
					// a communications warning rather than an unexpected error.
					bool isCommException = AmbientException is IOException &&
						(baseException is ArgumentException || baseException is System.Net.Sockets.SocketException ||
							baseException is System.ComponentModel.Win32Exception);
					if (isCommException)
					{
						LogException(NLog.LogLevel.Warn,
							string.Format(Properties.Resources.Communications_Error, baseException.Message), AmbientException);
					}
					else
					{
						LogException(NLog.LogLevel.Error, string.Format(Properties.Resources.Unexpected_error_e, baseException.Message), AmbientException);
						if (AccountGuid != null)
						{
							// These two messages mean the cached key does not fit the account
							// data. Both cache entries written by the AccountGuid setter and
							// CheckDataKey are dropped, so a later task loads the key afresh.
							if (baseException.Message.Contains("Unable to decrypt any key table entries") ||
								baseException.Message.Contains("Incorrect data index version"))
							{
								SSGlobals.DataKeyCache.RemoveSafe(AccountGuid);

								SSGlobals.DataKeyCache.RemoveSafe(Conversion.ToHex(Conversion.ToSHA1Hash(AccountGuid)));
							}
						}
					}
				}
			}

			// Releases the login taken in Execute; skipped for tasks that never had an account.
			if (!Formatting.IsNullOrEmpty(AccountGuid))
			{
				activityManager.AccountLogout(this);
			}

			if (dataKey != null)
			{
				if (logger != null && logger.IsTraceEnabled)
				{
					Logger.Trace("Clearing data key for {0}({1})", GetTaskDescription(), accountGuid);
				}
				// Overwrites this task's key bytes with zeroes so they do not remain after the
				// task.
				dataKey.FillWithZeroes();
			}

			SaveLocalSettings();

			TimeSpan taskDuration;
			if (TaskStartTime != null)
			{
				taskDuration = (DateTime.UtcNow - TaskStartTime.Value);
			}
			else
			{
				taskDuration = TimeSpan.Zero;
			}
			PopulateLogContext(false);

			LogDoneMessage(taskDuration);

			if (telemetryHolder != null)
			{
				var dependencyTelemetry = telemetryHolder.Telemetry;

				dependencyTelemetry.Success = !EncounteredErrors;
				PopulateTelemetry(dependencyTelemetry.Properties);

				telemetryHolder.Dispose();
				telemetryHolder = null;
			}
		}

		protected bool UsingHsmAccountDir { get; private set; }

		/// <summary>
		/// Built once from the task type and account details and then cached, so later account
		/// changes are not reflected.
		/// </summary>
		protected ScriptTaskContext ScriptContext
		{
			get
			{
				if (scriptContext == null)
				{
					scriptContext = new ScriptTaskContext
					{
						TaskType = GetType().Name,
						AccountGuid = accountGuid,
						AccountName = AccountName,
						AccountGroup = AccountGroup
					};
				}
				return scriptContext.Value;
			}
		}

		public string ProgressMessage
		{
			get { return message; }
			set { message = value; }
		}

		/// <summary>
		/// Uses LoggerName when an override supplies one, else the concrete type name, and caches
		/// the logger.
		/// </summary>
		public NLog.Logger Logger
		{
			get
			{
				return logger ?? (logger = LoggerName == null ? NLog.LogManager.GetLogger(GetType().Name) : NLog.LogManager.GetLogger(LoggerName));
			}
			protected set { logger = value; }
		}

		/// <summary>
		/// Created on first use with this task's unique index. LogContext and every Log* helper go
		/// through it.
		/// </summary>
		public ITaskLogger TaskLogger
		{
			get
			{
				if (taskLogger == null)
				{
					taskLogger = new TaskLogger(Logger, taskIndex);
				}

				return taskLogger;
			}
		}

		/// <summary>
		/// Resets all counters and rate windows for a new progress phase; one flag sets both the
		/// progress display and the speed units. ProgressStartTime becomes now, so ETA averages
		/// restart too. With allowCancellation false, position updates ignore cancellation until
		/// StopProgress.
		/// </summary>
		public void StartProgress(long totalBytesOrItems, bool itemsNotSize = false, string unit = null,
			bool allowCancellation = true)
		{
			total = totalBytesOrItems;
			speedItemsNotSize = itemsNotSize;
			progressItemsNotSize = itemsNotSize;
			dataRateMarkers.Clear();
			itemRateMarkers.Clear();
			dataPosition = 0;
			itemPosition = 0;
			positionOffset = 0;
			totalRateOffset = 0;
			showPosition = true;
			showProgressSpeed = true;
			showProgressRate = true;
			itemUnit = unit;
			AllowCancellation = allowCancellation;
			ProgressStartTime = DateTime.UtcNow;
		}

		/// <summary>
		/// Hides position, speed and rate and zeroes the counters. positionOffset and the marker
		/// lists stay until the next StartProgress.
		/// </summary>
		public void StopProgress()
		{
			total = 0;
			dataPosition = 0;
			itemPosition = 0;
			totalRateOffset = 0;
			showPosition = false;
			showProgressSpeed = false;
			showProgressRate = false;
			if (!AllowCancellation)
			{
				AllowCancellation = true;
			}
		}

		/// <summary>
		/// Moves dataPosition to pos and restarts the byte window; the item window and the ETA
		/// start time are kept.
		/// </summary>
		public void RestDataPosition(long pos)
		{
			dataPosition = pos;
			positionOffset = 0;
			dataRateMarkers.Clear();
		}

		protected string GetProgressTimeAndSpeed()
		{
			return GetProgressTimeAndSpeed(ProgressStartTime, DateTime.UtcNow, dataPosition, speedItemsNotSize, itemUnit);
		}

		protected static string GetProgressTimeAndSpeed(DateTime startTime, DateTime endTime, long bytesOrItemsProcessed,
			bool itemsNotSize = false, string unit = null)
		{
			TimeSpan elapsed = endTime.Subtract(startTime);
			return GetProgressTimeAndSpeed(elapsed, bytesOrItemsProcessed, itemsNotSize, unit);
		}

		/// <summary>
		/// Elapsed time plus average speed. Elapsed under 20 ms counts as 20 ms, e.g. 10,485,760
		/// bytes in 5 s give 2,097,152 bytes/sec. With nothing processed only the time is returned.
		/// </summary>
		protected static string GetProgressTimeAndSpeed(TimeSpan elapsed, long bytesOrItemsProcessed, bool itemsNotSize = false, string unit = null)
		{
			if (bytesOrItemsProcessed == 0)
			{
				return elapsed.TimePeriod();
			}

			double millisecs = elapsed.TotalMilliseconds;
			if (millisecs < 20)
			{
				millisecs = 20;
			}

			double bytesPerSec = 1000.0 * bytesOrItemsProcessed / millisecs;
			string speed = itemsNotSize
				? Formatting.IsNullOrEmpty(unit)
					? Formatting.FormatWith(" at {0:N0}/sec", bytesPerSec)
					: Formatting.FormatWith(" at {0}/sec", ((long)bytesPerSec).QuantStr(unit))
						: Formatting.FormatWith(" at {0}/sec", Formatting.ToSizeString((long)bytesPerSec, true));
			return elapsed.TimePeriod() + speed;
		}

		/// <summary>
		/// Logs a message when the task has completed.
		/// </summary>
		protected virtual void LogDoneMessage(TimeSpan taskDuration)
		{
			// The duration is only added when over one second. SkipDoneMessage demotes the line to
			// Trace even after errors raised it to Warn.
			string msg = GetTaskDescription() + Properties.Resources.completed;
			if (taskDuration.TotalSeconds > 1)
			{
				msg = msg + Properties.Resources._in_ + taskDuration.TimePeriod();
			}

			NLog.LogLevel level = NLog.LogLevel.Info;

			if (EncounteredErrors || AmbientException != null)
			{
				level = NLog.LogLevel.Warn;
				msg += Properties.Resources.with_errors;
			}

			if (SkipDoneMessage)
			{
				level = NLog.LogLevel.Trace;
			}

			Log(level, msg);
		}

		/// <summary>
		/// Binds the task to an account before Execute. Returns false when the account directory
		/// does not exist. Throws on an empty GUID or a duplicate key in LocalSettings.txt. Queues
		/// a request for fresh settings when Settings.txt is missing.
		/// </summary>
		internal bool Initialise(string accGuid)
		{
			if (Formatting.IsNullOrEmpty(accGuid))
			{
				throw new ArgumentNullException("accGuid",
					Formatting.FormatWith(Properties.Resources.Account_Guid_is_not_set_for_account_x, GroupAccountName));
			}

			// Don't support comma separated list of guids yet
			string[] accountGuids = accGuid.Split(',');
			// Only the first GUID of a comma-separated list is used.
			accGuid = accountGuids[0];
			// Assigning the GUID also tries to load the cached or stored data key.
			AccountGuid = accGuid;

			// An AccountDir assigned before Initialise is kept; otherwise the account manager
			// supplies it.
			if (string.IsNullOrEmpty(accountDir))
			{
				accountDir = ssFactory.CreateAccountManager().GetAccountDirectory(accGuid);
			}

			if (!Directory.Exists(accountDir))
			{
				LogWarn(Properties.Resources.Account_backup_directory_does_not_exist_for_account_x, accGuid);
				return false;
			}

			// May throw DiskSpaceException before any settings are read.
			if (ShouldVerifyDiskCapacity())
			{
				VerifyDiskCapacity();
			}

			string filename = Formatting.CombinePath(accountDir, "Settings.txt");
			bool missingAccountSettings = !LoadAccountSettings(filename);

			// Populate some context early in case local settings fail to load
			PopulateLogContext();

			filename = Formatting.CombinePath(accountDir, "LocalSettings.txt");
			if (File.Exists(filename))
			{
				try
				{
					localSettings = LocalSettings.GetOrCreate(filename, AccountGuid);
				}
				catch (ArgumentException ex)
				{
					// Rewraps the error with a message naming the account and keeps the original
					// as the inner exception.
					throw new ArgumentException(
							Formatting.FormatWith(Properties.Resources.There_is_a_duplicate_key_in_the_LocalSettings_txt_file,
								AccountGuid),
							ex);
				}
			}
			else
			{
				LogDebug("LocalSettings.txt for account {0} is missing.", accGuid);
				// An empty LocalSettings object spares later code null checks. Dispose saves it to
				// disk if the account directory exists.
				localSettings = new LocalSettings();
			}

			// Queue FetchAccountSettings Event
			if (missingAccountSettings &&
				activityType != ActivityType.BackgroundDataVerification &&
				!(this is Delete) && !localSettings.MoveCopyInProgress)
			{
				// Not done for background verification, Delete tasks or while a move/copy is in
				// progress. The event is queued with zero delay.
				LogWarn("Settings.txt for account {0} is missing, requesting new settings from AccountServer", accGuid);

				ssFactory.CreateEventManager().QueueEvent(new AccountSettingsEventArgs { AccountGuid = AccountGuid },
					TimeSpan.Zero);
			}

			return true;
		}

		/// <summary>
		/// Returns false only when the file is missing. An incomplete file still loads and only
		/// logs at Debug, after which CheckGeneration lets derived classes react to the loaded
		/// settings.
		/// </summary>
		protected bool LoadAccountSettings(string filename)
		{
			if (!File.Exists(filename))
			{
				return false;
			}

			accountSettings = AccountSettings.GetOrCreate(filename, AccountGuid);

			if (!accountSettings.ContainsKey("AccountGuid") || !accountSettings.ContainsKey("AccountName"))
			{
				LogDebug(Properties.Resources.Account_settings_file_for_account_x_is_incomplete, AccountGuid);
			}

			CheckGeneration();

			return true;
		}

		/// <summary>
		/// Backup sends and isolated verifications skip the free-space check in Initialise and
		/// GetStatus.
		/// </summary>
		protected virtual bool ShouldVerifyDiskCapacity()
		{
			return activityType != ActivityType.BackupSend && activityType != ActivityType.IsolatedDataVerification;
		}

		internal virtual void CheckGeneration()
		{
		}

		/// <summary>
		/// Copies every Settings.txt entry into the log context, then sets the account, GUID, task
		/// and task-id keys. With overwrite false an existing Account entry is kept; the other keys
		/// are always rewritten.
		/// </summary>
		protected void PopulateLogContext(bool overwrite = true)
		{
			if (accountSettings != null)
			{
				foreach (var item in accountSettings)
				{
					LogContext[item.Key] = item.Value;
				}
			}

			string groupAccount = GroupAccountName;
			string accountGuid = AccountGuid;

			if (overwrite || !LogContext.ContainsKey(TaskLogContextKeys.Account))
			{
				LogContext[TaskLogContextKeys.Account] = groupAccount + " - ";
			}

			LogContext[TaskLogContextKeys.AccountGuid] = accountGuid + " - ";
			LogContext[TaskLogContextKeys.AccountAndGuid] = groupAccount + "(" + accountGuid + ") - ";
			LogContext[TaskLogContextKeys.Task] = GetTaskDescription();
			LogContext[TaskLogContextKeys.TaskId] = taskID.ToString();
		}

		/// <summary>
		/// Starts at most one operation per task. Dispose completes it, with success taken from
		/// EncounteredErrors.
		/// </summary>
		protected void StartTelemetryOperation(string name, string type = "Task")
		{
			if (telemetryHolder != null)
			{
				return;
			}

			var dependency = new DependencyTelemetry
			{
				Name = name,
				Type = type
			};

			// Note: this will not throw by design
			telemetryHolder = new TelemetryClient(Common.SPService.TelemetryConfiguration).StartOperation(dependency);
		}

		/// <summary>
		/// Common start of every task: telemetry, start message, thread priority, then the account
		/// login, which throws AccountLockedException naming the current activities when refused.
		/// The blocking rules below terminate rather than throw, so callers learn of them only
		/// through Terminated.
		/// </summary>
		public virtual void Execute()
		{
			string taskName = GetType().Name;
			// Telemetry runs only when after-task scripts are not skipped and the task is visible.
			if (!skipAfterTaskScripts && !Hidden)
				StartTelemetryOperation(taskName);

			LogStartMessage();

			SetThreadPriority();

			if (!activityManager.AccountLogin(activityType, this))
			{
				throw new AccountLockedException(Properties.Resources.Account_x_is_locked_busy_with_y.FormatWith(GroupAccountName, ActivityTypesToString(activityManager.GetAccountActivity(AccountGuid))), LogContext, null);
			}

			if (localSettings != null)
			{
				string value;
				// A "<TypeName>DisabledUntil" local setting, in yyyy-MM-dd or yyyy-MM-dd HH:mm
				// local time, blocks this task type until that moment. An expired value is
				// removed.
				string disabledKey = taskName + "DisabledUntil";
				DateTime disabledDate;
				if (localSettings.TryGetValue(disabledKey, out value) &&
					DateTime.TryParseExact(value, new[] { "yyyy-MM-dd", "yyyy-MM-dd HH:mm" }, null, DateTimeStyles.AssumeLocal, out disabledDate))
				{
					if (disabledDate < DateTime.Now)
					{
						localSettings.SetValue(disabledKey, null);
					}
					else
					{
						LogWarn(Properties.Resources.x_for_this_account_is_blocked_until_y, GetTaskDescription(),
							disabledDate);
						// A blocked task is terminated and removed from the queue, and its done
						// message drops to Trace.
						isBlocked = true;
						Terminate(true);
						SkipDoneMessage = true;
					}
				}

				// Throws AccountLockedException while a data conversion is pending, unless the
				// task type allows it.
				CheckConversionStage();

				// Bypass the lock check if this is a ReceiveMove test task. The ReceiveMove task will always need to take place
				// before the move can complete, but tests need the ReceiveMove task to run as well.
				// Also bypass if delete task - delete might get stuck if priority is given to the delete task it self
				if (!(this is Move.MoveReceive) && !(this is Delete))
				{
					if (MoveCopyInProgress(taskName))
					{
						LogDebug("Account Move or Copy task has not finished yet, Task " + taskName +
							" has been terminated");
						Terminate(true);
						return;
					}
				}
			}
		}

		/// <summary>
		/// Loads LocalSettings.txt on demand when Initialise did not; overrides may apply other
		/// rules.
		/// </summary>
		protected virtual bool MoveCopyInProgress(string taskName)
		{
			if (localSettings == null)
				localSettings = LocalSettings.GetOrCreate(
					Formatting.CombinePath(AccountDir, "LocalSettings.txt"), AccountGuid);

			return localSettings.MoveCopyInProgress;
		}

		/// <summary>
		/// Returns true on every path that does not throw. A pending conversion either passes
		/// because AllowWhileConversionIsPending allows it, or marks the task blocked and throws.
		/// </summary>
		protected virtual bool CheckConversionStage()
		{
			if (localSettings != null)
			{
				var conversionStage = localSettings.ConversionStage;
				switch (conversionStage)
				{
					case ConversionStage.NotSet:
					case ConversionStage.NotInProgress:
					case ConversionStage.Completed:
						return true;
					default:
						{
							if (!AllowWhileConversionIsPending(conversionStage))
							{
								string reason = GetTaskDescription() + " can not operate on this account until data conversion has completed";
								isBlocked = true;
								throw new AccountLockedException(reason);
							}
						}
						break;
				}
			}
			return true;
		}

		/// <summary>
		/// Refuses every pending stage by default; overrides can allow specific stages.
		/// </summary>
		protected virtual bool AllowWhileConversionIsPending(ConversionStage conversionStage)
		{
			return false;
		}

		protected virtual void SetThreadPriority()
		{
		}

		/// <summary>
		/// Starts from the processor count and caps it at one worker per 512 MiB of physical
		/// memory, rounded up. An app setting "&lt;TypeName&gt;.MaxConcurrencyLevel" can then
		/// override it. Example: 8 processors and 2,048 MiB give 8 × 512 = 4,096 &gt; 2,048, so
		/// (2,048 + 511) / 512 = 4 workers. With concurrency disabled the answer is 1 and no
		/// setting is read.
		/// </summary>
		protected virtual int GetMaxConcurrencyLevel()
		{
			if (Concurrent.ConcurrencyDisabled)
			{
				return 1;
			}

			var maxThreads = Environment.ProcessorCount;
			// Physical memory expressed in MiB.
			var maxThreadsByMem = (int)(ComputerInfo.TotalPhysicalMemory / (1024 * 1024));

			// Assume that we need a minimum of 512MiB RAM for each concurrent operation and
			// reduce the concurrency level if we don't believe we'll have enough memory to
			// do that for each task. This normally impacts systems with multi-core CPUs but
			// low memory.
			if ((maxThreads * 512) > maxThreadsByMem)
			{
				maxThreads = ((maxThreadsByMem + 511) / 512);
			}
			return AppDotConfig.GetAppSetting(GetType().Name + ".MaxConcurrencyLevel", maxThreads);
		}

		/// <summary>
		/// Default scheduler, created lazily through the Lazy field. Dispose only disposes the
		/// value when an override returned something disposable.
		/// </summary>
		protected virtual TaskScheduler GetTaskScheduler()
		{
			return TaskScheduler.Default;
		}

		protected virtual void LogStartMessage()
		{
			if (SkipDoneMessage)
			{
				return;
			}

			SetMessageAndLog(GetTaskDescription() + " initiated");
		}

		/// <summary>
		/// Recovers the account data key from the fixed key with userKey, then with each supplied
		/// legacy key in turn, and records the key that worked in verifiedUserKey. Returns false
		/// when none fits. A fixed key found only in LocalSettings.txt is moved into Settings.txt;
		/// with neither it throws. Requires accountSettings and localSettings to be loaded.
		/// </summary>
		public bool CheckDataKey(byte[] userKey, byte[] legacyUserKey1 = null, byte[] legacyUserKey2 = null)
		{
			bool settingsChanged = false;
			string fixedKey = accountSettings.FixedKey;
			if (Formatting.IsNullOrEmpty(fixedKey))
			{
				fixedKey = localSettings.FixedKey;

				if (Formatting.IsNullOrEmpty(fixedKey))
				{
					// Backup without fixed key cannot be restored because IDs are account specific
					throw new Exception(Properties.Resources.Cannot_create_a_new_data_key_on_ss);
				}
				accountSettings.FixedKey = fixedKey;
				settingsChanged = true;
				LogDebug("Moving fixed key from LocalSettings.txt to Settings.txt");
			}

			// Cleared first so a failed check leaves no key marked as verified.
			verifiedUserKey = null;
			bool isNew;
			if (!SPUtils.TryGetDataKey(fixedKey, AccountGuid, userKey, out dataKey, out isNew))
			{
				if (legacyUserKey1 == null)
				{
					return false;
				}

				if (!SPUtils.TryGetDataKey(fixedKey, AccountGuid, legacyUserKey1, out dataKey, out isNew))
				{
					if (legacyUserKey2 == null)
					{
						return false;
					}

					if (!SPUtils.TryGetDataKey(fixedKey, AccountGuid, legacyUserKey2, out dataKey, out isNew))
					{
						return false;
					}
					verifiedUserKey = legacyUserKey2;
				}
				else
				{
					verifiedUserKey = legacyUserKey1;
				}
			}
			else
			{
				verifiedUserKey = userKey;
			}

			// Probes the newest backup index: its first 32 bytes are decrypted with AES-CBC using
			// the first 32 key bytes. The leading Int32 is then passed to SignatureToFormat.
			try
			{
				var backup = BackupInfo.GetBackups(BackupDir).LastOrDefault();
				if (backup != null)
				{
					var indexFile = Formatting.CombinePath(BackupDir, backup.FileName);

					int indexFileSignature;
					using (var stm = new UncachedFileStream(indexFile, FileMode.Open, FileAccess.Read, FileShare.Read, FileOptions.SequentialScan, 32, 65536))
					{
						var decrypted = stm.ReadBytes(32).DecryptWithAes(
							dataKey.Range(0, 32), CipherMode.CBC, PaddingMode.None);
						indexFileSignature = ByteOrderConverter.ToInt32(decrypted, 0);
					}
					indexFileSignature.SignatureToFormat();
				}
			}
			catch (ArgumentOutOfRangeException)
			{
				// An ArgumentOutOfRangeException from the probe rejects the key. Any other failure
				// is only logged at Debug and the key is kept.
				return false;
			}
			catch (Exception ex)
			{
				LogException(NLog.LogLevel.Debug, "Exception while checking encryption key: " + ex.Message, ex);
			}

			// Persists the fixed key when the key was newly created or the fixed key was just
			// moved from LocalSettings.txt.
			if (isNew || settingsChanged)
			{
				SaveDataKey(userKey);
			}

			// Caches the data key under the GUID and the user key under the hex SHA-1 of the GUID,
			// the same pair Dispose removes on key errors.
			if (AccountGuid != null)
			{
				SSGlobals.DataKeyCache[AccountGuid] = dataKey.Range(0);
				SSGlobals.DataKeyCache[Conversion.ToHex(Conversion.ToSHA1Hash(AccountGuid))] = (userKey).Range(0);
			}

			return true;
		}

		/// <summary>
		/// Derives the fixed key from the current data key and saves Settings.txt; nothing happens
		/// without a GUID.
		/// </summary>
		private void SaveDataKey(byte[] userKey)
		{
			if (AccountGuid != null)
			{
				accountSettings.FixedKey = SPUtils.GetFixedKey(AccountGuid, userKey, dataKey);
				SaveAccountSettings();
			}
		}

		/// <summary>
		/// Writes only when the account directory exists and the settings contain AccountGuid, so
		/// an empty or partial settings object never replaces Settings.txt.
		/// </summary>
		protected void SaveAccountSettings()
		{
			if (accountSettings != null && accountDir != null && Directory.Exists(accountDir) &&
				accountSettings.ContainsKey("AccountGuid"))
			{
				accountSettings.SaveToFile(Formatting.CombinePath(accountDir, "Settings.txt"));
			}
		}

		/// <summary>
		/// Saves when the directory exists; Dispose calls this for every task.
		/// </summary>
		protected void SaveLocalSettings()
		{
			if (localSettings != null && Directory.Exists(accountDir))
			{
				localSettings.SaveToFile(Formatting.CombinePath(accountDir, "LocalSettings.txt"));
			}
		}

		/// <summary>
		/// Overwrites an existing layout file with exclusive access; FileMode.Truncate needs the
		/// file to exist. An IOException is retried up to 25 attempts with 200 ms pauses, about 4.8
		/// s of waiting, and the 25th failure is rethrown.
		/// </summary>
		protected void SaveLayoutFile(string path, BackupLayout layout)
		{
			logger.Trace("Saving layout file to {0}", path);
			int retries = 25;
			while (true)
			{
				try
				{
					using (var stream = new FileStream(path, FileMode.Truncate, FileAccess.Write, FileShare.None))
					{
						layout.SaveToStream(stream);
					}

					logger.Trace("Done saving layout file to {0}", path);
					break;
				}
				catch (IOException ex)
				{
					retries--;
					if (retries <= 0)
					{
						throw;
					}

					Thread.Sleep(200);
					logger.Debug(ex, "Unable to save layout file to {0}: {1}", path, ex.Message);
				}
			}
		}

		#region NLog methods

		/// <summary>
		/// Writes the diagnostic message at the specified level.
		/// </summary>
		/// <param name="level">Logging level.</param>
		/// <param name="msg">A <see langword="string" /> to be written.</param>
		public void Log(NLog.LogLevel level, string msg, params object[] values)
		{
			this.TaskLogger.Log(level, msg, values);
		}

		protected void Log(NLog.LogLevel level, Exception exception, string msg, params object[] values)
		{
			this.TaskLogger.Log(level, exception, msg, values);
		}

		protected void LogInfo(string msg, params object[] values)
		{
			this.TaskLogger.LogInfo(msg, values);
		}

		protected void LogInfo(string msg)
		{
			this.TaskLogger.LogInfo(msg);
		}

		protected void LogDebug(string msg)
		{
			this.TaskLogger.LogDebug(msg);
		}

		protected void LogDebug(string msg, params object[] values)
		{
			this.TaskLogger.LogDebug(msg, values);
		}

		protected void LogDebug(Exception exception, string msg, params object[] values)
		{
			this.TaskLogger.LogDebug(exception, msg, values);
		}

		protected void LogTrace(string msg, params object[] values)
		{
			this.TaskLogger.LogTrace(msg, values);
		}

		protected void LogTrace(string msg)
		{
			this.TaskLogger.LogTrace(msg);
		}

		protected void LogTrace<T0>(string msg, T0 value0)
		{
			this.TaskLogger.LogTrace(msg, value0);
		}

		protected void LogTrace<T0, T1>(string msg, T0 value0, T1 value1)
		{
			this.TaskLogger.LogTrace(msg, value0, value1);
		}

		protected void LogTrace<T0, T1, T2>(string msg, T0 value0, T1 value1, T2 value2)
		{
			this.TaskLogger.LogTrace(msg, value0, value1, value2);
		}

		protected void LogTrace<T0, T1, T2, T3>(string msg, T0 value0, T1 value1, T2 value2, T3 value3)
		{
			this.TaskLogger.LogTrace(msg, value0, value1, value2, value3);
		}

		protected internal void LogError(string msg)
		{
			this.TaskLogger.LogError(msg);
		}

		protected void LogError(string msg, params object[] values)
		{
			this.TaskLogger.LogError(msg, values);
		}

		protected void LogWarn(string msg)
		{
			this.TaskLogger.LogWarn(msg);
		}

		protected void LogWarn(string msg, params object[] values)
		{
			this.TaskLogger.LogWarn(msg, values);
		}

		protected void LogWarn(Exception exception, string msg, params object[] values)
		{
			this.TaskLogger.LogWarn(exception, msg, values);
		}

		protected void LogException(NLog.LogLevel level, string msg, Exception exception)
		{
			this.TaskLogger.LogException(level, msg, exception);
		}
		#endregion

		protected void SetMessageAndLog(string msg)
		{
			SetMessageAndLog(msg, null);
		}

		/// <summary>
		/// Sets the status message and logs it at Info. string.Format is applied only when args are
		/// given, so a message containing braces is kept as is.
		/// </summary>
		protected void SetMessageAndLog(string msg, params string[] args)
		{
			if (args != null && args.Length != 0)
			{
				message = string.Format(msg, args);
			}
			else
			{
				message = msg;
			}
			LogInfo(message);
		}

		/// <summary>
		/// Counts every bounded call for the task's lifetime: calls 1 to 49 log at the given level
		/// and later calls go to Debug. Call 50 also logs one notice carrying MAX_ERRORS at the
		/// given level.
		/// </summary>
		protected void LogBounded(NLog.LogLevel logLevel, string msg, params object[] values)
		{
			errorLogCount++;
			if (errorLogCount < MAX_ERRORS)
			{
				Log(logLevel, msg, values);
			}
			else
			{
				LogDebug(msg, values);
				if (errorLogCount == MAX_ERRORS)
				{
					Log(logLevel, Properties.Resources.More_than_x_errors_detected_, MAX_ERRORS);
				}
			}
		}

		/// <summary>
		/// Same counting as the overload above, sharing errorLogCount, with the exception attached.
		/// </summary>
		protected void LogBounded(NLog.LogLevel logLevel, Exception exception, string msg, params object[] values)
		{
			errorLogCount++;
			if (errorLogCount < MAX_ERRORS)
			{
				Log(logLevel, exception, msg, values);
			}
			else
			{
				LogDebug(exception, msg, values);
				if (errorLogCount == MAX_ERRORS)
				{
					Log(logLevel, Properties.Resources.More_than_x_errors_detected_, MAX_ERRORS);
				}
			}
		}

		protected void LogInfoBounded(string msg, params object[] values)
		{
			LogBounded(NLog.LogLevel.Info, msg, values);
		}

		protected void LogWarnBounded(string msg, params object[] values)
		{
			LogBounded(NLog.LogLevel.Warn, msg, values);
		}

		protected void LogWarnBounded(Exception exception, string msg, params object[] values)
		{
			LogBounded(NLog.LogLevel.Warn, exception, msg, values);
		}

		protected void LogErrorBounded(string msg, params object[] values)
		{
			LogBounded(NLog.LogLevel.Error, msg, values);
		}

		protected void LogErrorBounded(Exception exception, string msg, params object[] values)
		{
			LogBounded(NLog.LogLevel.Error, exception, msg, values);
		}

		/// <summary>
		/// Initialises the progress bar for measuring progress based on the total size of the
		/// remote files for the backups specified or preparing to show progress of a backup as
		/// items enumerated in the transfer if total size of the remote files is unknown.
		/// </summary>
		/// <param name="backups"></param>
		/// <param name="showItems"></param>
		protected void StartClientIndexProgress(IEnumerable<BackupInfo> backups, bool showItems = false)
		{
			// Total is the byte size of each backup's index file, or the sum of its ".index" chunk
			// files when the index is a directory. Missing indexes add nothing.
			total = 0;

			foreach (BackupInfo backup in backups)
			{
				string indexFile = Formatting.CombinePath(BackupDir, backup.FileName);
				FileInformation indexFd = Storage.FileSystem.GetEntry(indexFile);

				// IF THERE IS SOMETHING TO BACKUP
				if (indexFd != null)
				{
					// IF THE INDEX IS A DIRECTORY (IE CHUNKED INDEX)
					if (indexFd.IsDirectory)
					{
						// ADD THE SIZE OF ALL THE CHUNKS
						total += Storage.FileSystem.GetEntries(indexFile, Renvinex.Utilities.FileSystem.ReturnDirectories.FilesOnly, SearchOption.TopDirectoryOnly).Where(chunk => chunk.ExtensionIs(".index")).Sum(chunk => chunk.Size);
					}
					// NOT CHUNKED INDEX
					else
					{
						total += indexFd.Size;
					}
				}
			}

			// Position display stays size based even when showItems makes the speed per file.
			StartProgress(total, showItems, Properties.Resources.file);
			progressItemsNotSize = false;
		}

		/// <summary>
		/// Reports backup progress for a complete index file and when a new index is started to avoid
		/// the progress bar going from 100 % to 0 % within a limit.
		/// </summary>
		/// <param name="bytesRead"></param>
		/// <param name="bytesTotal"></param>
		protected void ClientIndexProgress(long bytesRead, long bytesTotal)
		{
			if (Terminated)
			{
				throw new OperationCanceledException();
			}

			if (!showProgressSpeed)
			{
				//(for global index verification) build dataPosition progress of the estimated number of entries
				StartProgress(bytesTotal);
			}

			// Example: a 1,000-byte index reports 0 and then 1,000 of 1,000, leaving
			// positionOffset at 1,000. Reading 500 bytes of the next index then reports 1,500, and
			// total is raised whenever the position passes it.
			long pos = positionOffset + bytesRead;

			if (bytesRead == 0)
			{
				newIndexStarted = true;
			}
			else if (bytesRead == bytesTotal && newIndexStarted)
			{
				positionOffset = pos;
				newIndexStarted = false;
			}

			if (total < pos)
			{
				total = pos;
			}

			Interlocked.Exchange(ref dataPosition, pos);
		}

		/// <summary>
		/// Adds to dataPosition atomically for parallel workers. Unless cancellation is disabled,
		/// it then throws OperationCanceledException once the task is cancelled. Zero or negative
		/// amounts are ignored, including the cancellation check.
		/// </summary>
		public virtual void AdvancePositionThreadSafe(long amount)
		{
			if (amount > 0)
			{
				Interlocked.Add(ref dataPosition, amount);
				if (AllowCancellation)
				{
					if (CancellationTokenSource.IsCancellationRequested)
					{
						throw new OperationCanceledException();
					}
				}
			}
		}


		/// <summary>
		/// Item counterpart that feeds GetItemsRate.
		/// </summary>
		public void AdvanceItemPositionThreadSafe(long amount)
		{
			if (amount > 0)
			{
				Interlocked.Add(ref itemPosition, amount);
				if (AllowCancellation)
				{
					if (CancellationTokenSource.IsCancellationRequested)
					{
						throw new OperationCanceledException();
					}
				}
			}
		}

		public virtual string GetTaskDescription()
		{
			return GetType().Name;
		}

		/// <summary>
		/// Rebuilds the account's data index by running an integrity check with fixes inline on
		/// this thread, then loads the result. Returns null when this task is itself an integrity
		/// check, a data-index mirror is pending, another integrity check is running, the child was
		/// cancelled or anything throws.
		/// </summary>
		protected SingleInstanceStorage.DataIndex RebuildDataIndex(string initiatedBy)
		{
			if (activityType == ActivityType.IntegrityCheck)
			{
				LogError(Properties.Resources.Unable_to_rebuild_data_index);
				return null;
			}

			if (localSettings == null)
				localSettings = LocalSettings.GetOrCreate(
					Formatting.CombinePath(AccountDir, "LocalSettings.txt"), AccountGuid);

			if (localSettings != null && localSettings.DataIndexPending)
			{
				LogError(Properties.Resources.Unable_to_rebuild_the_data_index_while_a_mirror_for_this_account_is_in_progress);
				return null;
			}

			if (activityManager.IsAccountBusyWith(accountGuid, new List<ActivityType>
			{
				ActivityType.IntegrityCheck
			}))
			{
				LogError(Properties.Resources.Unable_to_rebuild_data_index + ", Integrity Check already in progress");
				return null;
			}
			
			// Progress is reset and the message changed so the status shows the wait.
			StopProgress();
			message = Properties.Resources.Waiting_for_data_index_to_be_rebuilt;
			RebuildingDataIndex = true;
			try
			{
				var integrityCheckConfigSettings = new Dictionary<string, string>
				{
					{ "AccountGuid", accountGuid },
					{ "FixErrors", "true" },
					{ "DisableSmallFileContainerPacking", "true" },
					{ "DisableRecoverMissingFiles", "true" },
					{ "InitiatedBy", "[RebuildDataIndex] " + initiatedBy }
				};

				if (accountSettings == null)
				{
					accountSettings = AccountSettings.GetOrCreate(
						Formatting.CombinePath(AccountDir, "Settings.txt"), AccountGuid);
				}

				BackgroundTask task;
				// Accounts below generation 3 use the Gen1 check, others the Gen3 one.
				if (AccountSettings.Generation < 3)
				{
					task = new Tasks.Gen1.IntegrityCheck(integrityCheckConfigSettings);
				}
				else
				{
					task = new Tasks.Gen3.IntegrityCheck(integrityCheckConfigSettings);
				}

				using (task)
				{
					task.ExclusiveTask = false;
					task.RebuildingDataIndex = true;
					task.AccountDir = AccountDir;
					// Lets child and parent run together: the child may coexist with this task's
					// type, and this task stops prohibiting integrity checks while the child runs.
					// The entry is restored only if it was there before.
					task.ProhibitedConcurrentTasks.Remove(activityType);
					bool removedMyOwnCheck = this.ProhibitedConcurrentTasks.Remove(ActivityType.IntegrityCheck);
					task.Execute();
					if (removedMyOwnCheck)
					{
						this.ProhibitedConcurrentTasks.Add(ActivityType.IntegrityCheck);
					}

					// Cancelling the child cancels this task too. Otherwise the child's small-file
					// task id is kept and the index is reloaded with the account key.
					Terminated = task.Terminated;
					if (!Terminated)
					{
						SmallFileTaskId = task.SmallFileTaskId;
						return SingleInstanceStorage.DataIndex.GetIndex(accountDir, dataKey);
					}
				}
			}
			catch (Exception ex)
			{
				LogException(NLog.LogLevel.Error, Properties.Resources.Unable_to_rebuild_data_index, ex);
			}

			return null;
		}

		/// <summary>
		/// Loads the data index, reporting progress through this task. It falls back to
		/// RebuildDataIndex when loading throws, or when the index is empty, DataIndex.dat is
		/// missing and backups exist. Cancellation is rethrown; other failures come back as null
		/// from the rebuild.
		/// </summary>
		protected SingleInstanceStorage.DataIndex GetDataIndex(string initiatedBy)
		{
			try
			{
				// GetIndex may change the status message while reporting progress, so the previous
				// one is restored.
				string bak = message;
				SingleInstanceStorage.DataIndex dataIndex = SingleInstanceStorage.DataIndex.GetIndex(accountDir, dataKey, this);
				message = bak;

				if (dataIndex.Count == 0)
				{
					string dataIndexFile = Formatting.CombinePath(DataDir, "DataIndex.dat");
					if (!File.Exists(dataIndexFile)
						&& BackupInfo.GetBackups(BackupDir, showOldFormatBackups: true).Count > 0)
					{
						LogWarn(Properties.Resources.Data_index_is_missing);

						// If the index is dirty, don't discard it, as index might be built incrementally. Dirty
						// indexes are discarded at the beginning of job anyway, if the old job was at the same
						// index-dirty phase.
						if (!dataIndex.IsDirty)
						{
							SingleInstanceStorage.DataIndex.DiscardIndex(accountDir);
						}

						dataIndex = RebuildDataIndex(initiatedBy + " (" + message + ")");
						if (dataIndex == null)
						{
							return null;
						}
					}
				}

				// Loads LocalSettings.txt when still missing. A failure is logged and the index is
				// returned anyway.
				try
				{
					if (localSettings == null)
						localSettings = LocalSettings.GetOrCreate(
							Formatting.CombinePath(AccountDir, "LocalSettings.txt"), accountGuid);
				}
				catch (Exception ex)
				{
					LogException(NLog.LogLevel.Error, Properties.Resources.Unable_to_update_volume_Ids_in_data_index, ex);
				}

				return dataIndex;
			}
			catch (OperationCanceledException)
			{
				throw;
			}
			catch (Exception e)
			{
				LogException(NLog.LogLevel.Error, Properties.Resources.Unable_to_load_data_index, e);
				return RebuildDataIndex(initiatedBy + " (" + message + ") (" + Properties.Resources.Unable_to_load_data_index + ")");
			}
		}

		/// <summary>
		/// Same as GetDataIndex but throws InvalidOperationException instead of returning null.
		/// </summary>
		protected internal SingleInstanceStorage.DataIndex GetValidDataIndex(string initiatedBy)
		{
			var dataIndex = GetDataIndex(initiatedBy);
			if (dataIndex == null)
			{
				throw new InvalidOperationException(Properties.Resources.Unable_to_continue_until_data_index_has_been_rebuilt);
			}
			return dataIndex;
		}

		protected void FilterFilesFromClientIndexes(List<Thumbprint> filesToFilter)
		{
			FilterFilesFromClientIndexes(filesToFilter, BackupInfo.GetBackups(BackupDir, showOldFormatBackups: true));
		}

		/// <summary>
		/// Hides the files with the given thumbprints from the clients' view of the backups: the
		/// path hashes of their entries go into the ".filter" list beside each backup index,
		/// which the index readers skip.
		/// </summary>
		protected void FilterFilesFromClientIndexes(List<Thumbprint> filesToFilter, List<BackupInfo> backups)
		{
			// A set lookup keeps the scan of each index linear in its entry count.
			var thumbprints = new HashSet<Thumbprint>(filesToFilter);
			foreach (BackupInfo backup in backups)
			{
				string indexPath = Formatting.CombinePath(BackupDir, backup.FileName);
				var filtered = new HashList();
				string filterPath = Path.ChangeExtension(indexPath, ".filter");
				if (File.Exists(filterPath))
				{
					filtered.LoadFromFile(filterPath);
				}

				// The filter file is rewritten only when the scan grew the list.
				int count = filtered.Count;
				foreach (IndexMetaEntry metaEntry in Index.GetEntriesFromClientIndex(indexPath, dataKey))
				{
					if (metaEntry.Entry is LogicalFileEntry fileEntry && thumbprints.Contains(fileEntry.Thumbprint))
					{
						filtered.Add(fileEntry.PathHash);
					}
				}

				if (filtered.Count > count)
				{
					filtered.SaveToFile(filterPath);
					LogInfo(Properties.Resources.Filtered_x_from_backup_index, (filtered.Count - count).QuantStr(Properties.Resources.file));
				}
			}
		}

		/// <summary>
		/// Queues a separate integrity check for the account, with the flags passed as
		/// "True"/"False" strings. Returns false, logging at the chosen level, when queuing throws.
		/// </summary>
		protected bool QueueIntegrityCheck(bool checkCrcs, bool checkPatches, bool fixErrors, string singleBackup,
			NLog.LogLevel logLevelForException, string initiatedBy)
		{
			try
			{
				ssFactory.CreateTaskManager<ISSTaskManager>().QueueTask(
					StorageServerTasks.IntegrityCheck,
					accountGuid,
					new Dictionary<string, string>
					{
						{ "CheckCRCs", checkCrcs.ToString() },
						{ "CheckPatches", checkPatches.ToString() },
						{ "FixErrors", fixErrors.ToString() },
						{ "SingleBackup", singleBackup },
						{ "InitiatedBy", initiatedBy }
					});
				return true;
			}
			catch (Exception e)
			{
				LogException(logLevelForException, "Could not Integrity Check", e);
				return false;
			}
		}

		/// <summary>
		/// When enabled in global settings, creates an empty "&lt;timestamp&gt;.&lt;new
		/// GUID&gt;.CalcOnDiskFootprint" marker in the account's TaskQueue folder. The GUID keeps
		/// names distinct within one timestamp. Errors are only logged.
		/// </summary>
		protected void QueueCalculateOnDiskFootprint()
		{
			try
			{
				if (!SSGlobals.Settings.CalculateOnDiskFootprint)
				{
					return;
				}

				string taskFilename = Formatting.CombinePaths(
					AccountDir, "TaskQueue",
					Conversion.ToFileName(DateTime.UtcNow) + "." + Guid.NewGuid() + "." + Enums.AccountTask.CalcOnDiskFootprint);
				Storage.CreateFile(taskFilename, 0).Dispose();
			}
			catch (Exception ex)
			{
				Logger.Error(ex, "Could not queue task to calculate disk footprint for account " + AccountGuid + ". " + ex.Message);
			}
		}

		/// <summary>
		/// Looks for the account under the HSM import folder by GUID. A folder named by group and
		/// account instead is rejected with NotSupportedException. Returns null when neither
		/// exists.
		/// </summary>
		protected string GetHsmAccountDir()
		{
			if (AccountGuid == null)
			{
				return null;
			}

			string hsmAccountDir = Formatting.CombinePath(SSGlobals.Settings.HsmImportFolder, AccountGuid);
			if (Directory.Exists(hsmAccountDir))
			{
				return hsmAccountDir;
			}

			string groupAccountName = GroupAccountName;
			if (groupAccountName != null)
			{
				hsmAccountDir = Formatting.CombinePath(SSGlobals.Settings.HsmImportFolder, groupAccountName);
				if (Directory.Exists(hsmAccountDir))
				{
					// Although we require multiple HSM folder layouts for ease of deployment, StorageServer can
					// currently only support one at a time to simplify the logic and because we don't need to
					// support backing up restored g3 accounts with the same StorageServer instance.
					throw new NotSupportedException("This StorageServer does not support the V5 HSM folder layout");
				}
			}

			return null;
		}

		/// <summary>
		/// Moves the task onto an HSM import copy of the account and merges its data into one
		/// DataIndex.dat and one SmallFiles.A5Files. Assigning AccountDir clears the cached Data
		/// and other folders, so DataDir below resolves inside the new directory.
		/// </summary>
		protected void SwitchToHsmAccountDir(string hsmAccountDir)
		{
			if (hsmAccountDir == null)
			{
				throw new ArgumentNullException("hsmAccountDir");
			}

			if (!Directory.Exists(hsmAccountDir))
			{
				throw new DirectoryNotFoundException(Properties.Resources.Directory_not_found_x.FormatWith(hsmAccountDir));
			}

			AccountDir = hsmAccountDir;
			UsingHsmAccountDir = true;

			// Check we're now working with a complete account because if the upgrade is pending the
			// job will fail later anyway and this "handles" any jobs badly queued before the upgrade.
			if (Directory.Exists(Formatting.CombinePath(AccountDir, "Bak64")))
			{
				WaitForAccountUpgradeToComplete();
			}

			// Evaluates to ".dat"; the fallback only guards against null.
			string dataIndexExtension = Path.GetExtension("DataIndex.dat") ?? ".dat";
			// Candidates are top-level .dat files in DataDir other than HashMap.dat.
			var dataIndexFiles = Storage.FileSystem.GetEntries(DataDir,
				ReturnDirectories.FilesOnly, SearchOption.TopDirectoryOnly).Where(
					file => file.ExtensionIs(dataIndexExtension))
					.Where(file => !Comparison.SameText(file.Name, "HashMap.dat")).ToList();

			// Overwrite account's data index file with the new one. We do not primarily use HSM import for moves,
			// we only allow it as a means to modify an account before doing a backup to ensure a subsequent
			// restore without a fixed key succeeds.
			if (dataIndexFiles.Count > 1)
			{
				// If the index folder holds more than one index, discard the hsm index files.
				// The local index should be shared with the new account when restored someplace else.
				LogInfo(Properties.Resources.Found_x_data_indexes_in_HSM_import_folder__merged_data_index_will_need_to_be_built, dataIndexFiles.Count);
				foreach (FileInformation file in dataIndexFiles)
				{
					Storage.DeleteFile(file.FullPath);
				}
			}
			else if (dataIndexFiles.Count == 1)
			{
				var hsmDataIndexFile = dataIndexFiles[0];
				// A single index under another name is renamed to DataIndex.dat.
				if (!Comparison.SameText(hsmDataIndexFile.Name, "DataIndex.dat"))
				{
					Storage.MoveFile(hsmDataIndexFile.FullPath, Formatting.CombinePath(DataDir, "DataIndex.dat"));
				}
			}

			// Append any small file container to the DataDir's existing container and rename to
			// SmallFiles.A5Files if required
			var containerFiles = Storage.FileSystem.GetEntries(DataDir,
				ReturnDirectories.FilesOnly, SearchOption.TopDirectoryOnly).Where(
					file => file.ExtensionIs(".A5Files")).ToList();
			LogDebug("Found {0} small file containers in HSM import folder", containerFiles.Count);

			if (containerFiles.Count > 0)
			{
				string targetContainerPath = Formatting.CombinePath(DataDir, "SmallFiles.A5Files");

				// Check if a "SmallFiles.A5Files" is one of the containers found
				int count = containerFiles.RemoveAll(file =>
				{
					// A container already named SmallFiles.A5Files becomes the target and leaves
					// the list, so only other containers get appended.
					if (Comparison.SameText(file.Name, "SmallFiles.A5Files"))
					{
						Storage.MoveFile(file.FullPath, targetContainerPath);
						return true;
					}

					return false;
				});

				// .A5Files file was not named "SmallFiles.A5Files"
				if (count == 0)
				{
					// Move the first container found to be the container we'll append to (the pack thread uses this file)
					FileInformation file = containerFiles[0];
					Storage.MoveFile(file.FullPath, targetContainerPath);
					containerFiles.RemoveAt(0);
				}

				if (containerFiles.Count > 0)
				{
					// Append the rest of the hsm containers to SmallFiles.A5Files (DataDir)
					using (var appendStream = new UncachedFileStream(targetContainerPath,
						FileMode.Open, FileAccess.Write, FileShare.Read, FileOptions.SequentialScan, 65536, 65536))
					{
						// Appends after the existing content. Each source container is deleted
						// once copied.
						appendStream.Seek(0, SeekOrigin.End);

						foreach (FileInformation file in containerFiles)
						{
							using (var stm = Storage.ReadUncachedFile(file.FullPath))
							{
								stm.CopyTo(appendStream);
							}
							Storage.DeleteFile(file.FullPath);
						}
					}
				}
			}
		}

		/// <summary>
		/// Waits for a running ConvertGen3Account upgrade. The marker's write time is refreshed
		/// first. Polling runs every 500 ms while the marker exists and under a minute has passed,
		/// and termination throws OperationCanceledException. If the Bak64 folder is still present
		/// afterwards the upgrade is taken as failed and an exception is thrown.
		/// </summary>
		private void WaitForAccountUpgradeToComplete()
		{
			string bak64Dir = Formatting.CombinePath(AccountDir, "Bak64");
			if (!Directory.Exists(bak64Dir))
			{
				return;
			}

			SetMessageAndLog(Properties.Resources.Waiting_for_account_upgrade_to_complete);

			// This is fake task that only exists if the account is being upgraded
			string upgrageTaskFilename = AccountGuid + "." + StorageServerTasks.ConvertGen3Account;
			string dirpath = Formatting.CombinePath(SSGlobals.Settings.TaskQueuePath, upgrageTaskFilename);

			try
			{
				File.SetLastWriteTimeUtc(dirpath, DateTime.UtcNow);
			}
			catch (SystemException)
			{
			} // file might be in-use, but we don't care

			var watch = Stopwatch.StartNew();
			while (File.Exists(dirpath) && watch.Elapsed < TimeSpan.FromMinutes(1))
			{
				// Only wait up to one minute since the last upgrade task touch.
				// After this time the account upgrade task has failed and a job restart is required.
				do
				{
					Thread.Sleep(500);
					if (Terminated)
					{
						throw new OperationCanceledException();
					}
				}
				while (activityManager.GetAccountActivity(accountGuid).Contains(ActivityType.ConvertGen3Account));
				Thread.Sleep(500);
			}

			if (Directory.Exists(bak64Dir))
			{
				throw new Exception(Properties.Resources.Account_upgrade_could_not_be_completed_aborting.FormatWith(GetTaskDescription()));
			}

			LogInfo(Properties.Resources.Completed_account_upgrade_continuing_with_x, GetTaskDescription());
		}

		/// <summary>
		/// Collects usage figures from the data index, the index and agent-file sizes and the
		/// backup count, and always stores them in LocalSettings. Only when eventArgs is given are
		/// they also logged and copied into the event, with briefcase and selection figures from
		/// LocalSettings and the account limits.
		/// </summary>
		protected void FillEventStats(SingleInstanceStorage.DataIndex dataIndex, BaseStatsEventArgs eventArgs = null)
		{
			int onDiskCount;
			int onDiskCountAll;
			int onDiskCountDup;
			int protectedCount;
			int protectedCountAll;
			long protectedSize;
			long protectedSizeAll;
			long protectedSizeDup;
			long onDiskSize;
			long onDiskSizeAll;
			long onDiskSizeDup;
			dataIndex.GetUsageStats(
				out onDiskCount,
				out onDiskCountAll,
				out onDiskCountDup,
				out protectedCount,
				out protectedCountAll,
				out protectedSize,
				out protectedSizeAll,
				out protectedSizeDup,
				out onDiskSize,
				out onDiskSizeAll,
				out onDiskSizeDup,
				out _);

			long indexSize;
			CalcIndexDiskUsage(out indexSize);

			// Counts every backup, including failed, transfer-pending and finalize-pending ones.
			var backups = BackupInfo.GetBackups(BackupDir, showFailedBackups: true, showTransferPending: true,
				showFinalizePending: true);
			int backupCount = backups.Count;

			int agentRemoteFilesCount;
			long agentRemoteFilesSize;
			CalcAgentRemoteFilesSize(out agentRemoteFilesCount, out agentRemoteFilesSize);

			if (LocalSettings != null)
			{
				LocalSettings.BackupCount = backupCount;
				LocalSettings.IndexSize = indexSize;
				LocalSettings.AgentFilesSize = agentRemoteFilesSize;
				LocalSettings.OnDiskSize = onDiskSizeAll;
				LocalSettings.OnDiskSizeDup = onDiskSizeDup;
				LocalSettings.ProtectedSize = protectedSizeDup;

				if (eventArgs != null)
				{
					eventArgs.BriefSizeOnDisk = LocalSettings.BriefOnDisk;
					eventArgs.BriefSizeUnc = LocalSettings.BriefTotal;
					eventArgs.SelectedSize = LocalSettings.DataSelected;
					eventArgs.SelectedCount = LocalSettings.SelectedCount;
				}
			}

			if (eventArgs == null)
			{
				return;
			}

			LogInfo(Properties.Resources.On_Disk_stats, backupCount.QuantStr(Properties.Resources.backup),
				onDiskSizeAll.ToSizeString(true), dataIndex.Count.QuantStr(Properties.Resources.unique_file));

			eventArgs.AccountGuid = AccountGuid;
			eventArgs.AccountId = accountSettings?.AccountId;
			eventArgs.GroupId = accountSettings?.GroupId;
			eventArgs.BackupCount = backupCount;
			eventArgs.LiveBackupDates = backups.Select(e => e.Date).ToArray();
			eventArgs.IndexSize = indexSize;
			eventArgs.AgentFilesSize = agentRemoteFilesSize;
			eventArgs.ProtectedSize = protectedSize;
			eventArgs.ProtectedSizeAll = protectedSizeAll;
			eventArgs.ProtectedSizeDup = protectedSizeDup;
			eventArgs.OnDiskSize = onDiskSizeAll;
			eventArgs.OnDiskSizeDup = onDiskSizeDup;
			eventArgs.OnDiskCount = onDiskCount;
			eventArgs.OnDiskCountAll = onDiskCountAll;
			eventArgs.OnDiskCountDup = onDiskCountDup;
			if (accountSettings != null)
			{
				eventArgs.AccountLimit = accountSettings.Limit;
				eventArgs.HardLimit = accountSettings.HardLimit;
			}
		}

		/// <summary>
		/// Adds the Size of every entry under BackupDir, directories included, plus DataIndex.dat
		/// when present.
		/// </summary>
		private void CalcIndexDiskUsage(out long indexSize)
		{
			indexSize = 0;

			var contents = Storage.FileSystem.GetEntries(BackupDir, ReturnDirectories.IncludeDirectories, SearchOption.AllDirectories);
			foreach (var fd in contents)
			{
				indexSize += fd.Size;
			}

			FileInformation size = Storage.FileSystem.GetEntry(Formatting.CombinePath(DataDir, "DataIndex.dat"));
			if (size != null)
			{
				indexSize += size.Size;
			}
		}

		/// <summary>
		/// Counts only files under RemoteFilesDir, recursively.
		/// </summary>
		internal void CalcAgentRemoteFilesSize(out int remoteFileCount, out long remoteFileSize)
		{
			remoteFileSize = 0;
			remoteFileCount = 0;

			var contents = Storage.FileSystem.GetEntries(RemoteFilesDir, ReturnDirectories.IncludeDirectories, SearchOption.AllDirectories);
			foreach (var fd in contents.Where(f => !f.IsDirectory))
			{
				remoteFileSize += fd.Size;
				remoteFileCount++;
			}
		}

		protected string ActivityTypesToString(IEnumerable<ActivityType> list)
		{
			return string.Join(",",
				list.Select(i => Conversion.GetDescription(i, null)));
		}

		/// <summary>
		/// This method is used as a callback to update Task progress
		/// </summary>
		/// <param name="sender">The sender filestream</param>
		protected virtual void UpdateProgress(ByteCounterStream sender)
		{
			// Sets the absolute count read so far, replacing any earlier position.
			dataPosition = sender.BytesRead;
		}

		/// <summary>
		/// This methods uses ByteCount deltas to report progress and support cancel
		/// </summary>
		/// <param name="sender">The sender stream</param>
		protected void UpdateProgressUsingDeltas(ByteCounterStream sender)
		{
			// Makes the stream report no data on its next read, so copying stops once the task is
			// terminated.
			if (Terminated)
			{
				sender.ReturnZeroOnNextRead = true;
				return;
			}

			// Adds only the bytes since the last callback, so several streams can feed one
			// position.
			AdvancePositionThreadSafe(sender.BytesReadDelta);
		}

		/// <summary>
		/// This method is used as a callback to update Task progress
		/// </summary>
		/// <param name="sender">The sender filestream</param>
		protected void UpdateProgressOnWrite(ByteCounterStream sender)
		{
			dataPosition = sender.BytesWritten;
		}

		/// <summary>
		/// With HideTelemetry only a Filter marker is written. Otherwise the non-private account
		/// settings, task id, description, activity type and GUID are written.
		/// </summary>
		protected void PopulateTelemetry(IDictionary<string, string> properties)
		{
			if (HideTelemetry)
			{
				properties["Filter"] = "True";
				return;
			}

			if (accountSettings != null)
			{
				foreach (var entry in accountSettings.GetNonPrivateProperties())
				{
					properties[entry.Key] = entry.Value;
				}
			}
			
			properties["Unique ID"] = taskID.ToString();
			properties["Description"] = GetTaskDescription();
			properties["Activity Type"] = activityType.ToString();

			if (AccountGuid != null)
			{
				properties["AccountGuid"] = AccountGuid;
			}
		}

		protected string TelemetryId
		{
			get { return telemetryHolder == null ? null : telemetryHolder.Telemetry.Id; }
		}

		/// <summary>
		/// Writes a LinkToSis task file to the account's TaskQueue listing the thumbprints to
		/// export: an Int32 count, then per thumbprint a length byte and its bytes. Each thumbprint
		/// must therefore fit in 255 bytes. The caller's list is sorted and deduplicated in place
		/// first, so the written count is the deduplicated one.
		/// </summary>
		protected internal void QueueExportToGlobal(List<byte[]> filesToExport)
		{
			if (filesToExport.Count == 0)
			{
				return;
			}

			if (filesToExport.Count > 1)
			{
				// reduce work by removing duplicates before transferring
				SetMessageAndLog(Properties.Resources.Sorting_files_for_export_to_Global_Storage);
				int count = filesToExport.SortAndRemoveDuplicates(ByteArrayComparer.Instance);
				if (count > 0)
				{
					LogDebug("Purged {0:N0} duplicates before export", count);
				}
			}

			SetMessageAndLog(Properties.Resources.Queuing_x_for_export_to_Global_Storage, filesToExport.Count.QuantStr(Properties.Resources.file));
			StartProgress(filesToExport.Count, true, Properties.Resources.file);

			string taskFilename = Formatting.CombinePaths(
				AccountDir, "TaskQueue",
				Conversion.ToFileName(DateTime.UtcNow) + "." + Enums.AccountTask.LinkToSis);
			using (var stm = Storage.CreateUncachedFile(taskFilename, 0))
			{
				stm.WriteInt32(filesToExport.Count);
				foreach (var thumbprint in filesToExport)
				{
					dataPosition++;

					stm.WriteByte((byte)thumbprint.Length);
					stm.Write(thumbprint);
				}
			}
			StopProgress();
		}

		/// <summary>
		/// Reads the settings indexer directly, so settings must be loaded.
		/// </summary>
		protected bool BakReferEnabled
		{
			get { return Conversion.ToBool(accountSettings["BakReferEnabled"]); }
		}

		internal LocalSettings LocalSettings
		{
			get { return localSettings; }
			set { localSettings = value; }
		}

		/// <summary>
		/// Changing the root clears every cached subfolder path, so Backups, Files, BriefCase, Data
		/// and .Global are resolved afresh on next use.
		/// </summary>
		public string AccountDir
		{
			get { return accountDir; }
			set
			{
				accountDir = value;
				backupDir = null;
				remoteFilesDir = null;
				briefDir = null;
				dataDir = null;
				globalDataDir = null;
			}
		}

		protected TaskScheduler TaskScheduler
		{
			get { return taskScheduler.Value; }
		}

		/// <summary>
		/// Builds a new options object on each read, combining this task's cancellation token,
		/// concurrency limit and scheduler.
		/// </summary>
		public ParallelOptions ConcurrencyOptions
		{
			get
			{
				return new ParallelOptions
				{
					CancellationToken = CancellationTokenSource.Token,
					MaxDegreeOfParallelism = GetMaxConcurrencyLevel(),
					TaskScheduler = taskScheduler.Value
				};
			}
		}

		/// <summary>
		/// Setting the period discards both rate windows and sizes them for period + 1 samples.
		/// </summary>
		public int ActivityRatePeriod
		{
			get { return activityRatePeriod; }
			set
			{
				activityRatePeriod = value;
				dataRateMarkers = new List<ActivityMarker>(activityRatePeriod + 1);
				itemRateMarkers = new List<ActivityMarker>(activityRatePeriod + 1);
			}
		}

		/// <summary>
		/// For generation 2 or lower, a pending backup is any of four marker files in Temp/Backups.
		/// For newer generations, or with no settings loaded, it is any subfolder there whose
		/// BackupInfo reports transfer or finalize pending. That check is skipped, returning false,
		/// while the data index is being rebuilt.
		/// </summary>
		protected bool BackupIsPending()
		{
			string pendingBackupsPath = Formatting.CombinePaths(AccountDir, "Temp", "Backups");

			if (accountSettings != null && accountSettings.Generation <= 2)
			{
				if (!Directory.Exists(pendingBackupsPath))
				{
					return false;
				}

				string backupPrepFilePath = Formatting.CombinePath(pendingBackupsPath, "PreIndexFiles.txt");
				string receiveFilePath = Formatting.CombinePath(pendingBackupsPath, "ReceivedFiles.dat");
				string finalIndexPath = Formatting.CombinePath(pendingBackupsPath, "Index.dat");
				string finalIndexActivePath = Path.ChangeExtension(finalIndexPath, ".Finalising");
				if (Storage.FileSystem.Exists(backupPrepFilePath)
					|| Storage.FileSystem.Exists(receiveFilePath)
					|| Storage.FileSystem.Exists(finalIndexPath)
					|| Storage.FileSystem.Exists(finalIndexActivePath))
				{
					return true;
				}
			}
			else if (!RebuildingDataIndex)
			{
				var files = Storage.FileSystem.GetEntries(pendingBackupsPath, ReturnDirectories.DirectoriesOnly,
					SearchOption.TopDirectoryOnly);

				// Each pending backup folder is read as a BackupInfo to learn its state.
				return files.Select(dir => new BackupInfo(dir, true))
					.Any(backupInfo => backupInfo.IsFinalizePending || backupInfo.IsTransferPending);
			}
			return false;
		}

		/// <summary>
		/// Creates 256 folders, named by two hex digits, under directory, then recurses into each
		/// for the remaining levels. levels = 2 gives 256 + 65,536 = 65,792 folders. Each folder
		/// made advances dataPosition by one, and termination stops before the next folder.
		/// </summary>
		protected void DoCreateBuckets(string directory, int levels)
		{
			for (int x = 0; x < 256; x++)
			{
				if (Terminated)
				{
					return;
				}

				dataPosition++;
				Directory.CreateDirectory(Formatting.CombinePath(directory, x.ToString("x2")));
			}

			levels--;
			if (levels <= 0)
			{
				return;
			}

			for (int x = 0; x < 256; x++)
			{
				if (Terminated)
				{
					return;
				}

				DoCreateBuckets(Formatting.CombinePath(directory, x.ToString("X2")), levels);
			}
		}

		/// <summary>
		/// Compares thumbprints referenced by client backup indexes with data-index entries. An
		/// entry is kept when referenced directly or when its patch chain reaches a referenced or
		/// already kept thumbprint; otherwise it is an orphan. AutomaticFix deletes large orphan
		/// files and purges their entries, leaving small ones to a RemoveSmallFileSpace task.
		/// Returns the number of large files deleted, or 0 when disabled, aborted or without an
		/// index.
		/// </summary>
		protected int DetectAndRepairOrphanFilesIfEnabled(OrphanDetection setting, DataIndex dataIndex, bool purgeSmallFiles = true)
		{
			if (setting == OrphanDetection.Disabled)
			{
				return 0;
			}

			List<BackupInfo> backups = BackupInfo.GetBackups(BackupDir, showOldFormatBackups: true);
			LogInfo("Checking {0} for orphans", backups.Count.QuantStr(Properties.Resources.index_file));

			if (dataIndex == null)
			{
				LogWarn("DataIndex does not exist, abort orphan check");
				return 0;
			}

			// Collected over all backups first. Entries matched later are removed, so what remains
			// is the client references missing from the data index.
			var backupReferences = new HashSet<Thumbprint>(Thumbprint.Comparer);

			StartClientIndexProgress(backups);
			for (int b = 0; b < backups.Count; b++)
			{
				if (Terminated)
				{
					return 0;
				}

				BackupInfo backupInfo = backups[b];
				string indexFile = Formatting.CombinePath(BackupDir, backupInfo.FileName);

				SetMessageAndLog("Checking backup index set {0} of {1} {2}", (b + 1).ToString(), backups.Count.ToString(), backupInfo.ToString());

				var entries = Index.GetEntriesFromClientIndex(indexFile, dataKey, true, false, false, false, null,
					ClientIndexProgress)
					.Select(metaEntry => metaEntry.Entry).OfType<LogicalFileEntry>();

				foreach (LogicalFileEntry entry in entries)
				{
					if (Terminated)
					{
						LogInfo("Orphan detection aborted");
						return 0;
					}

					backupReferences.Add(entry.Thumbprint);

					this.LogTrace("Found client reference {0}", entry);
				}
			}
			StopProgress();

			int found = 0;
			int removed = 0;
			int removedSmall = 0;
			long removedLocalSize = 0;
			int orphanRefs = 0;
			long orphanRefSize = 0;

			List<InstanceEntry> allEntries = dataIndex.GetAllEntries();
			var patches = allEntries.Where(entry => entry.IsPatch).ToList();
			// Patches are sorted by pre-patch thumbprint so the chain walk can search them as a
			// sorted list.
			SingleInstanceStorage.DataIndex.SortEntriesByPrePatch(patches);

			StartProgress(allEntries.Count, true);
			message = "Comparing references";
			LogInfo("Client indexes contain {0} references, while Data index contains {1} references", backupReferences.Count, allEntries.Count);

			var chainReferences = new HashSet<Thumbprint>(Thumbprint.Comparer);
			foreach (InstanceEntry entry in allEntries)
			{
				dataPosition++;

				// A matched thumbprint moves from backupReferences to chainReferences, so patch
				// chains ending at it still count as referenced.
				if (backupReferences.Remove(entry.Thumbprint))
				{
					chainReferences.Add(entry.Thumbprint);
				}
				else
				{
					// Instanceentry is not directly referenced by any backup, check patch chain
					Thumbprint testThumbprint = entry.Thumbprint;
					// Example: entry A is unreferenced, and patch B has pre-patch A and is
					// referenced. The walk steps from A to B and stops, so A counts as a
					// chain-only reference, not an orphan.
					do
					{
						Thumbprint currentThumbprint = testThumbprint;
						int idx = patches.FindInSortedList(patch => currentThumbprint.CompareTo(patch.PrePatchThumbprint));  // returns -1 if not found
						if (idx < 0)
						{
							testThumbprint = Thumbprint.Empty;
						}
						else
						{
							testThumbprint = patches[idx].Thumbprint;
						}
					} while (!testThumbprint.IsEmpty &&
							 !backupReferences.Contains(testThumbprint) &&
							 !chainReferences.Contains(testThumbprint));

					if (testThumbprint.IsEmpty)
					{
						//Orphan entry (not an orphan file necessarily)
						found++;
						removedLocalSize += entry.LocalSize;

						if (setting == OrphanDetection.AutomaticFix)
						{
							if (entry.IsSmallFile)
							{
								// The actual orphan small files are removed from the small file
								// container later when RemoveSmallFileSpace task is queued
								removedSmall++;
							}
							else
							{
								removed++;
								this.LogTrace("Orphan entry {0} deleted: {1}", found, entry);
								Storage.DeleteFile(entry.Thumbprint.GetFileName());
							}
							// A zero count lets PurgeZeroReferences remove the entry further down.
							entry.ReferenceCount = 0;
						}
						else if (logger.IsTraceEnabled)
						{
							this.LogTrace("Orphan entry {0} detected: {1}", found, entry);
						}
					}
					else
					{
						orphanRefs++;
						orphanRefSize += entry.LocalSize;

						if (logger.IsTraceEnabled)
						{
							this.LogTrace("Orphan reference detected: {0} (only included as part of chain {1})", entry, testThumbprint);
						}
					}
				}
			}
			StopProgress();

			chainReferences.Clear();
			allEntries.Clear();
			patches.Clear();

			if (orphanRefs > 0)
			{
				LogInfo("{0} ({1}) included in the data index as part of patch chains, but not in any client references",
					orphanRefs.QuantStr(Properties.Resources.file),
					orphanRefSize.ToSizeStringTrimmed());
			}

			bool belowThreshold = removedLocalSize > 0 &&
				removedLocalSize < SSGlobals.Settings.OrphanDetectionRepairThreshold &&
				setting == OrphanDetection.AutomaticFix;

			OrphanDetection usableSetting = setting;
			if (belowThreshold)
			{
				usableSetting = OrphanDetection.Detection;
			}

			// Leftover client references mean the data index lacks files that backups use. With
			// orphans also found this only warns; otherwise Detection warns and AutomaticFix
			// queues a quick integrity check with fixes.
			if (backupReferences.Count > 0)
			{
				if (found > 0)
				{
					LogWarn("Client indexes contain {0} not referenced in the data index",
						backupReferences.Count.QuantStr(Properties.Resources.file));
				}
				else
				{
					switch (usableSetting)
					{
						case OrphanDetection.Detection:
							LogWarn("Client indexes contain {0} not referenced in the data index; a Quick Integrity Check with Fixes Enabled should be started.",
								backupReferences.Count.QuantStr(Properties.Resources.file));
							break;
						case OrphanDetection.AutomaticFix:
							LogWarn("Client indexes contain {0} not referenced in the data index; queuing Quick Integrity Check with Fixes Enabled.",
								backupReferences.Count.QuantStr(Properties.Resources.file));
							QueueIntegrityCheck(false, false, true, null,
								NLog.LogLevel.Error, "DetectAndRepairOrphanFilesIfEnabled: Client indexes contain " +
								backupReferences.Count.QuantStr(Properties.Resources.file) +
								" not referenced in the data index; queuing Quick Integrity Check with Fixes Enabled.");
							break;
						default:
							throw new ArgumentOutOfRangeException("setting");
					}
				}

				if (logger.IsTraceEnabled)
				{
					foreach (var thumb in backupReferences)
					{
						this.LogTrace("Orphaned client reference: {0}", thumb);
					}
				}
			}

			if (found > 0)
			{
				switch (setting)
				{
					case OrphanDetection.Detection:
						LogWarn("There may be up to {0} ({1}) on disk; a Quick Integrity Check with Fixes Enabled should be started.",
							found.QuantStr(Properties.Resources.orphan_file),
							removedLocalSize.ToSizeStringTrimmed());
						if (belowThreshold)
						{
							LogWarn(
								"The possible orphan file size of {0} is below the threshold of {1} that would have queued a Quick Integrity Check to delete the orphans",
								removedLocalSize.ToSizeStringTrimmed(),
								SSGlobals.Settings.OrphanDetectionRepairThreshold.ToSizeStringTrimmed());
						}
						break;
					case OrphanDetection.AutomaticFix:
						LogInfo("Deleted {0}", removed.QuantStr(Properties.Resources.file));
						dataIndex.PurgeZeroReferences(null, false);
						// Small orphans get a queued purge task only when purgeSmallFiles allows;
						// queuing failures are logged as warnings.
						if (removedSmall > 0 & purgeSmallFiles)
						{
							// As long as zero-reference instanceentries have accumulated in the data index
							// we need to keep the small files container disabled for pack thread. We
							// effectively "unzero" the small file entries too using the task below.
							LogInfo("Queueing task to purge {0}", removedSmall.QuantStr(Properties.Resources.small_file));
							try
							{
								ssFactory.CreateTaskManager<ISSTaskManager>().QueueTask(StorageServerTasks.RemoveSmallFileSpace, AccountGuid);
							}
							catch (Exception ex)
							{
								Logger.Warn(ex);
							}
						}
						break;
					default:
						throw new ArgumentOutOfRangeException("setting");
				}
			}

			return removed;
		}

		/// <summary>
		/// Pushes the data key and both settings sets, flattened to single-line name/value text, to
		/// the mirror server through ISSAccountService. Skipped when Backup.UpdateMirrorAtEnd is
		/// false or no mirror proxy is available. Any failure is logged as a warning and not
		/// rethrown.
		/// </summary>
		protected void UpdateMirror()
		{
			try
			{
				if (!Renvinex.Utilities.Settings.AppDotConfig.GetAppSetting<bool>("Backup.UpdateMirrorAtEnd", true))
				{
					return;
				}

				using (var proxy = SSGlobals.GetMirrorProxy<ISSAccountService>(true))
				{
					if (proxy == null)
					{
						return;
					}
					proxy.UpdateAccount(
						Common.Globals.CallContext,
						AccountGuid,
						dataKey,
						accountSettings == null ? null : Conversion.ToSingleLine<string>(Conversion.ToNameValueLines((System.Collections.IDictionary)accountSettings)),
						LocalSettings == null ? null : Conversion.ToSingleLine<string>(Conversion.ToNameValueLines((System.Collections.IDictionary)LocalSettings)));
				}
			}
			catch (Exception ex)
			{
				LogException(NLog.LogLevel.Warn, Properties.Resources.Could_not_update_mirror_after_backup_e.FormatWith(ex.Message), ex);
			}
		}

		/// <summary>
		/// Purges zero-reference entries from the data index and deletes the returned bucket files
		/// under DataDir, with progress. When more entries were purged than files returned, the
		/// account is logged out and a RemoveSmallFileSpace task is queued for the rest. Returns
		/// the number of purged entries.
		/// </summary>
		protected int DeleteOrphanFiles(DataIndex dataIndex)
		{
			List<byte[]> filesToQueueForExport = new List<byte[]>();

			int removed = dataIndex.PurgeZeroReferences(filesToQueueForExport, false);
			if (removed > 0)
			{
				message = Properties.Resources.Deleting_orphan_files;
				LogInfo(message);
				StartProgress(filesToQueueForExport.Count, true, Properties.Resources.file);
				foreach (byte[] bytes in filesToQueueForExport)
				{
					string entry = Storage.GetBucketFileName(bytes);
					dataPosition++;

					Storage.DeleteFile(Formatting.CombinePath(DataDir, entry), true);
				}
				StopProgress();

				if (removed > filesToQueueForExport.Count)
				{
					activityManager.AccountLogout(this);
					try
					{
						ssFactory.CreateTaskManager<ISSTaskManager>().QueueTask(StorageServerTasks.RemoveSmallFileSpace, AccountGuid);
					}
					catch (Exception ex)
					{
						Logger.Warn(ex);
					}
				}
			}

			return removed;
		}

		/// <summary>
		/// Compares free space on the account's volume with StorageVolumeMinFreeSpaceGB, e.g. 10
		/// means 10 × 1024³ = 10,737,418,240 bytes. Below that it sets the status message, logs an
		/// error and throws DiskSpaceException, or returns true when throwIfReached is false.
		/// Returns false with no account directory, no drive info or enough space.
		/// </summary>
		protected bool VerifyDiskCapacity(bool throwIfReached = true)
		{
			// If we don't know where the account directory is we cannot check the arrays
			if (!Formatting.IsNullOrEmpty(accountDir))
			{
				// Some untold error led to AVAILABLEFREESPACE being called without a pinvoke for each
				// 4096 other calls. It was traced this this function being called from the UpdateProgress()
				// method. We now get a cached drive info each time to avoid that, but only when checking
				// free space because GetAccountSize() fails to return unless the account directory exists.
				SPDriveInfo driveInfo = Storage.GetCachedDriveInfo(accountDir);
				if (driveInfo != null)
				{
					long minFreeSpaceInGB = SSGlobals.Settings.StorageVolumeMinFreeSpaceGB;
					long minFreeSpaceInBytes = minFreeSpaceInGB * 1024 * 1024 * 1024;

					if (driveInfo.AvailableFreeSpace < minFreeSpaceInBytes)
					{
						string message = "Storage volume '" + Path.GetPathRoot(accountDir) + "' has reached the minimum free space threshold of " + minFreeSpaceInBytes.ToSizeStringTrimmed();
						this.message = message;
						LogError(message);

						if (throwIfReached)
						{
							throw new DiskSpaceException(message);
						}
						return true;
					}
				}
			}
			return false;
		}

		#region IActivityQueryable Members

		/// <summary>
		/// Same id as TaskID, wrapped as a nullable for the interface.
		/// </summary>
		public Guid? TaskId
		{
			get { return new Guid?(taskID); }
		}

		#endregion

	}
}
