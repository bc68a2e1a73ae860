/*
 * Builds a description of a service task from a task file: the file extension names the task type,
 * an enum T, and the contents hold name/value parameters. CreateTaskInfo takes its times from the
 * file's metadata and reads the contents under a shared task-file lock. It infers status from
 * whether a read-write open succeeds and from the file's folder. It then moves the TaskID, Status
 * and timestamp entries out of the parameter list into properties. Duration and HasAccountGuid are
 * worked out from those results afterwards.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Garmevan.StoragePlatform.Common.Extensions;
using Newtonsoft.Json;
using Renvinex.Utilities.FileSystem;
using static Renvinex.Utilities.Storage;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.Common.DataContracts
{
	/// <summary>
	/// Task information for service commands that are specified in files.
	/// </summary>
	public class TaskInfo<T> where T : struct
	{
        #region Constructor(s)
        public TaskInfo()
        { }
        #endregion // Constructor(s)

        #region Properties
        public Guid TaskId { get; set; }
		public T TaskType { get; set; }
		public string FilePath { get; set; }
		public DateTime TimeQueued { get; set; }
		public DateTime TimeScheduled { get; set; }
		public Enums.TaskStatus Status { get; set; }
		public DateTime? TimeStarted { get; set; }
		public DateTime? TimeCompleted { get; set; }
		public TimeSpan? Duration
		{ 
			get 
			{ 
				if (TimeStarted.HasValue && TimeCompleted.HasValue)
				{
	 				// Null unless both times are set and the start is strictly earlier; for
	 				// example, a start of 10:00 and a completion of 10:05 give 5 minutes, while
	 				// equal times give null.
	 				if (TimeStarted < TimeCompleted)
					{
						return TimeCompleted.Value - TimeStarted.Value;
					}
				}
				return null;
			} 
		}
		public Dictionary<string, string> Parameters { get; set; }
		#endregion // Properties

		#region Public methods
		/// <summary>
		/// Confirms that the task information has a given account guid in 
		/// the AccountGuid setting.
		/// </summary>
		/// <param name="accountGuid">Account GUID to check for.</param>
		/// <returns>True if matching; otherwise false.</returns>
		public bool HasAccountGuid(string accountGuid)
		{
			string guid;
			// False when Parameters is null, as after a failed load, or when there is no
			// AccountGuid entry; the value comparison is ordinal and case-sensitive.
			return Parameters != null && Parameters.TryGetValue("AccountGuid", out guid) && guid.Equals(accountGuid);
		}
		#endregion // Public methods

		#region Static methods
		/// <summary>
		/// Parses the source file to create a new task info instance.
		/// </summary>
		/// <param name="task">The source entry.</param>
		/// <returns>A new instance.</returns>
		/// <exception cref="ArgumentNullException">Thrown if task=null.</exception>
		public static TaskInfo<T> CreateTaskInfo(FileInformation task)
		{
			var result = new TaskInfo<T>();
			if (task == null)
			{
				throw new ArgumentNullException("task");
			}

			// TaskId stays empty unless a TaskID parameter is parsed later; the queued and
			// scheduled times come from the file's UTC creation and last-write times.
			result.TaskId = Guid.Empty;
			result.TimeQueued = task.CreationTimeUtc;
			result.TimeScheduled = task.LastWriteTimeUtc;
			result.FilePath = task.FullPath;

			try
			{
				string ext = Path.GetExtension(task.Name);
				if (ext != null)
				{
					// The extension without its dot must be a member name of T; for example,
					// abc.Foo yields T.Foo. An unknown or empty name throws ArgumentException,
					// which is swallowed and leaves TaskType at default(T).
					result.TaskType = (T)Enum.Parse(typeof(T), ext.TrimStart('.'));
				}
			}
			catch (ArgumentException)
			{
			}

			// An empty file skips parsing entirely, so Status keeps its default and Parameters
			// stays null.
			if (task.Size > 0)
			{
				try
				{
					string parameters;
					// Reading under SPTaskManager.TaskFileLock keeps these reads from overlapping
					// other code that holds the same lock.
					lock (SPTaskManager.TaskFileLock)
					{
						try
						{
							// A read-write open succeeds only when no other handle blocks writing,
							// and that case is taken to mean the task is still waiting, so the
							// status becomes Queued.
							using (var fs = Renvinex.Utilities.Storage.FileSystem.OpenFile(task.FullPath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, FileOptions.SequentialScan))
							{
								parameters = fs.ContentsAsString();
							}
							result.Status = Enums.TaskStatus.Queued;
						}
						catch (IOException)
						{
							// If that open throws IOException, the file is taken to be held by a
							// running task and is reopened read-only with sharing that allows
							// writers and deletion; if this open also fails, control falls through
							// to the outer catch.
							using (var fs = Renvinex.Utilities.Storage.FileSystem.OpenFile(task.FullPath, FileMode.Open, FileAccess.Read, FileShare.Delete | FileShare.Read | FileShare.Write, FileOptions.SequentialScan))
							{
								parameters = fs.ContentsAsString();
							}
							result.Status = Enums.TaskStatus.Running;
						}
					}

					// A file whose directory is the completed-task folder is Completed however it
					// opened; the paths are compared as strings, ignoring case.
					if (Path.GetDirectoryName(result.FilePath).Equals(Globals.BaseSettings.CompletedTaskPath, StringComparison.InvariantCultureIgnoreCase))
					{
						result.Status = Enums.TaskStatus.Completed;
					}
					result.Parameters = parameters.ToNameValueList(StringComparer.OrdinalIgnoreCase);

					// required parameters
					if (!result.Parameters.ContainsKey("TaskID"))
					{
						// A missing TaskID aborts parsing through the outer catch, and so does an
						// unparsable GUID on the next line via FormatException.
						throw new ArgumentNullException("TaskID", "TaskID has not been assigned yet");
					}
					result.TaskId = Guid.Parse(result.Parameters["TaskID"]);
					result.Parameters.Remove("TaskID");

					// possibly hazardous parameters
					if (result.Parameters.ContainsKey("key"))
					{
						// Any key value is masked before the parameters are exposed.
						result.Parameters["key"] = "************";
					}
					if (result.Parameters.ContainsKey("Status"))
					{
						Enums.TaskStatus status;
						// A Status entry overrides the inferred status only when it parses as a
						// TaskStatus name or number, but it is removed either way.
						if (Enum.TryParse(result.Parameters["Status"], out status))
						{
							result.Status = status;
						}
						result.Parameters.Remove("Status");
					}

					// timestamps
					if (result.Parameters.ContainsKey("TimeStarted"))
					{
						DateTime ts;
						// DateTime.TryParse is culture-sensitive; an unparsable value leaves the
						// property null, and the entry is still removed.
						if (DateTime.TryParse(result.Parameters["TimeStarted"], out ts))
						{
							result.TimeStarted = ts;
						}
						result.Parameters.Remove("TimeStarted");
					}

					// timestamps
					if (result.Parameters.ContainsKey("TimeCompleted"))
					{
						DateTime ts;
						if (DateTime.TryParse(result.Parameters["TimeCompleted"], out ts))
						{
							result.TimeCompleted = ts;
						}
						result.Parameters.Remove("TimeCompleted");
					}
				}
				catch (Exception e)
				{
					logger.Debug(e, "Unable to load task file {0}", task.FullPath);
					// Only a vanished file changes the result further; if the file still exists,
					// for example with a missing TaskID, any status already set is kept and only
					// Parameters is cleared.
					if (!File.Exists(task.FullPath)) // - ignore syntax errors etc
					{
						// if parent folder is queued
						if (task.ParentFolder.Equals(Globals.BaseSettings.TaskQueuePath))
						{
							// check if it completed since we did the file-system query
							var completedPath = Renvinex.Utilities.Strings.Formatting.CombinePath(Globals.BaseSettings.CompletedTaskPath, task.Name);
							// A file gone from the queue folder may have moved to the completed
							// folder since the directory listing, so that copy is looked up and
							// parsed recursively instead.
							task = Renvinex.Utilities.Storage.FileSystem.GetEntry(completedPath);
							if (task != null)
							{
								return CreateTaskInfo(task);
							}
						}

						result.TaskId = Guid.Empty;
						// A vanished file that can't be found as completed is reported as Invalid
						// with an empty TaskId.
						result.Status = Enums.TaskStatus.Invalid;
					}
					result.Parameters = null;
				}
			}

			return result;
		}
		#endregion // Static methods

		#region Private Constants
		private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
		#endregion // Private constants
	}
}
