/*
 * Manages a file-based task queue: each task is a file in the queue folder, its extension names
 * the task enum value, and its content holds name=value parameters. The file's last write time
 * serves as its scheduled time, so rescheduling means changing that timestamp. The QueueTask
 * methods and QueueTaskOnRemoteServer create or reschedule files and set NewTasksQueued.
 * CheckTaskQueue scans the folder oldest-first and hands each due file to ProcessTaskParams and
 * ProcessTask. Finished files are moved into the completed folder, and DeleteOldCompletedTasks
 * later deletes them by age. The static TaskFileLock and the static flags are shared by every
 * instance in the process.
 */
#region

using Garmevan.StoragePlatform.Common.DataContracts;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Exceptions;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Structs;
using NLog;
using Renvinex.Utilities;
using Renvinex.Utilities.FileSystem;
using static Renvinex.Utilities.Storage;
using Renvinex.Utilities.Strings;
using Renvinex.Utilities.Streams;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Path = System.IO.Path;
using TaskStatus = Garmevan.StoragePlatform.Common.Enums.TaskStatus;

#endregion

namespace Garmevan.StoragePlatform.Common
{
    public partial class SPTaskManager : ISPTaskManager
    {
        /// <summary>
        /// Held around opening, renaming and deleting task files and around listing the folders, so
        /// a rename or delete on one thread does not interleave with another thread's open or
        /// listing.
        /// </summary>
        public static readonly object TaskFileLock = new object();
        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Set by each queueing path; CheckTaskQueue clears it at the start of every pass and runs
        /// another pass if it was set again during the pass.
        /// </summary>
        public static bool NewTasksQueued;
        /// <summary>
        /// While true, further CheckTaskQueue calls return at once; it is cleared in
        /// CheckTaskQueue's finally block.
        /// </summary>
        public static bool TaskQueueBusy;
        protected readonly ISPServiceApiFactory SPServiceApiFactory;

        /// <summary>
        /// Parameters that describe a run rather than the task itself; CompareTaskParameters
        /// ignores them so a re-queued task still matches a file whose status fields have changed.
        /// List.Contains compares case-sensitively, so "status" would not be treated as temporary.
        /// </summary>
        private readonly List<string> temporaryParameters = new List<string> { "Attempt", "Message", "NumAccounts", "InitiatedBy", "Status", "TimeStarted", "TimeCompleted" };

        public SPTaskManager(ISPServiceApiFactory spServiceApiFactory)
        {
            SPServiceApiFactory = spServiceApiFactory;
        }

        public IEnumerable<TaskInfo<T>> GetTasks<T>(bool includeCompleted = true) where T : struct, IConvertible
        {
            lock(TaskFileLock)
            {
                // Lists the queue folder first, so queued tasks come before completed ones in the
                // result.
                IEnumerable<TaskInfo<T>> tasks = Globals.BaseSettings.TaskQueuePath.GetEntries().Select(TaskInfo<T>.CreateTaskInfo);
                if (includeCompleted)
                    tasks = tasks.Concat(Globals.BaseSettings.CompletedTaskPath.GetEntries().Select(TaskInfo<T>.CreateTaskInfo));

                // ToList forces the lazy Select to run while the lock is still held; returning the
                // bare query would read the folders after the lock is released.
                return tasks.ToList();
            }
        }

        /// <summary>
        /// Searches queued and completed tasks because includeCompleted defaults to true, and
        /// returns the default value when no TaskId matches.
        /// </summary>
        public TaskInfo<T> GetTask<T>(Guid taskId) where T : struct, IConvertible => GetTasks<T>().FirstOrDefault(t => t.TaskId == taskId);

        public void CheckTaskQueue<T>(CancellationToken cancellationToken, int waitBeforeStart = 0) where T : struct, IConvertible
        {
            // A cancelled token or an active scan ends the call without touching the flags.
            if (TaskQueueBusy || cancellationToken.IsCancellationRequested)
                return;
            Logger.Trace("Checking task queue");
            TaskQueueBusy = true;
            NewTasksQueued = false;
            try
            {
                do
                {
                    // Cleared on every pass, so only tasks queued during this pass, for example by
                    // ProcessTask, cause the do-while loop to repeat.
                    NewTasksQueued = false;

                    // An empty queue ends the whole call here; the finally block still clears
                    // TaskQueueBusy.
                    if (!Directory.EnumerateFiles(Globals.BaseSettings.TaskQueuePath).Any())
                    {
                        return;
                    }

                    // The wait is repeated on every pass of the loop, not only the first.
                    if (waitBeforeStart > 0)
                        Thread.Sleep(waitBeforeStart);

                    // Captured once per pass, so a file whose timestamp moves past this moment
                    // during the pass is still treated as not yet due.
                    var now                = DateTime.UtcNow;
                    // Starts as null each pass and is passed by ref so PreProcessTask can fill it;
                    // PostProcessTasks receives whatever it holds after the loop, null included.
                    Dictionary<string, ActivityItem> queuedActivities = null;

                    var files    = Globals.BaseSettings.TaskQueuePath.GetEntries();
                    // Ordering by last write time, which is the scheduled time, processes the
                    // earliest-scheduled task first.
                    var orderedFiles = files.OrderBy(e => e.LastWriteTimeUtc);
                    foreach (var file in orderedFiles)
                    {
                        if (cancellationToken.IsCancellationRequested)
                            break;

                        var extension = Path.GetExtension(file.Name)?.TrimStart('.');
                        // Files with no extension or a .txt extension are left in the queue and
                        // not treated as tasks.
                        if (extension.IsNullOrEmpty() || extension.SameText("txt")) continue;
                        T task;
                        try
                        {
                            // Enum.Parse here is case-sensitive, so an extension that differs from
                            // the enum name only in case is treated as unknown and deleted.
                            task = (T)Enum.Parse(typeof(T), extension);
                        }
                        catch (ArgumentException)
                        {
                            Logger.Error("Unknown task {0} in queue", extension);
                            lock (TaskFileLock)
                            {
                                Storage.DeleteFile(file.FullPath);
                            }

                            continue;
                        }


                        // A last write time later than the pass start means the task is scheduled
                        // for the future; it is handed to PreProcessTask and not opened or run.
                        if (file.LastWriteTimeUtc > now)
                        {
                            PreProcessTask(file, task, ref queuedActivities);
                            continue;
                        }


                        FileStream taskFile;
                        try
                        {
                            lock (TaskFileLock)
                            {
                                // Opening read-write while sharing only reading means a second
                                // writer, such as UpdateTaskScheduledTime's first attempt, fails
                                // while this handle is open.
                                taskFile = Storage.FileSystem.OpenFile(file.FullPath, FileMode.Open, FileAccess.ReadWrite,
                                                                       FileShare.Read, FileOptions.SequentialScan | FileOptions.WriteThrough);
                            }
                        }
                        catch (IOException)
                        {
                            //we assume the file is being written or read so we should try later and carry on checking in the meantime
                            continue;
                        }


                        // When the file is empty this empty dictionary is used, ProcessTaskParams
                        // is skipped, and EnsureValidTaskId adds a new TaskID.
                        var taskParams = new Dictionary<string, string>(0);
                        var fileContent = taskFile.ContentsAsString();
                        if (!fileContent.IsNullOrEmpty())
                        {
                            try
                            {
                                // Keys are case-insensitive, so "taskid" and "TaskID" refer to the
                                // same parameter.
                                taskParams = fileContent.ToNameValueList(StringComparer.OrdinalIgnoreCase);

                                // A false result skips the task; only when canceled is also set is
                                // the file marked Invalid and moved into the completed folder.
                                if (!ProcessTaskParams(task, taskFile, file, ref taskParams, out var canceled))
                                {
                                    if (canceled)
                                    {
                                        taskParams["Status"] = TaskStatus.Invalid.ToString();
                                        RemoveTaskFile(taskFile, taskParams, true);
                                    }


                                    continue;
                                }
                            }
                            catch (Exception ex)
                            {
                                // Content that cannot be parsed is logged with the full text and
                                // the file is deleted, so it is never retried.
                                Logger.Error(ex, "Could not parse parameters for task {0} with content {1}", file.Name, fileContent);
                                DeleteTaskFile(taskFile);
                                continue;
                            }
                        }

                        // Must run before ProcessTask so the task always has a usable, unique
                        // TaskID written back to its file.
                        EnsureValidTaskId(taskFile, file, taskParams);
                        ProcessTask(task, taskFile, file, fileContent, taskParams);
                    }

                    // Runs once per pass after all files, receiving the activities gathered for
                    // future-scheduled tasks.
                    PostProcessTasks(queuedActivities);
                } while (NewTasksQueued);
            }
            catch (Exception ex)
            {
                // Any failure that escapes the per-file handling ends the whole scan and is only
                // logged.
                Logger.Error(ex, "CheckTaskQueue: " + ex.Message);
            }
            finally
            {
                TaskQueueBusy = false;
            }
        }

        /// <summary>
        /// Handles three cases: a missing TaskID, a TaskID that is not a GUID, and a completed file
        /// already named with the same ID. In each case a new GUID is written back through the open
        /// stream.
        /// </summary>
        private void EnsureValidTaskId(FileStream taskFile, FileInformation file, Dictionary<string, string> taskParams)
        {
            if (!taskParams.TryGetValue("TaskID", out var parsedTaskId))
            {
                Logger.Debug("No TaskID was found in Task File {0}", file.FullPath);
                var newTaskId = Guid.NewGuid();
                taskParams["TaskID"] = newTaskId
                    .ToString();
                WriteTaskParameters(taskFile, taskParams);
                Logger.Warn("No TaskID was found in Task file {0} and so it was set to {1} ", file.Name, newTaskId);
                return;
            }

            if (!Guid.TryParse(parsedTaskId, out var taskId))
            {
                Logger.Debug("Invalid TaskID ({0}) was found in Task File {1}", parsedTaskId, file.FullPath);
                var newTaskId = Guid.NewGuid();
                taskParams["TaskID"] = newTaskId.ToString();
                WriteTaskParameters(taskFile, taskParams);
                Logger.Warn("The TaskID found in Task file {0} was invalid and so it was set to {1} ", file.Name, newTaskId);
                return;
            }

            // Completed files are named by TaskID, so a name starting with this ID means a
            // completed task already uses it.
            var taskFileId = taskId.ToString();
            // TaskFile should have retained its original ID but if somehow we got it wrong it will change here
            if (taskParams.ContainsKey("TimeCompleted") &&
                Globals.BaseSettings.CompletedTaskPath.GetEntries()
                    .Any(e => e.Name.StartsWith(taskFileId)))
            {
                Logger.Debug("A completed task with duplicate TaskID ({0}) was found in Task File {1}", parsedTaskId, file.FullPath);
                var newTaskId = Guid.NewGuid();
                taskParams["TaskID"] = newTaskId.ToString();
                // TimeCompleted is removed with the new ID so the task is no longer treated as a
                // completed duplicate.
                taskParams.Remove("TimeCompleted");
                WriteTaskParameters(taskFile, taskParams);
                Logger.Warn("The TaskID found in Task file {0} was a duplicate and has been set to {1} ", file.Name, newTaskId);
            }
        }

        /// <summary>
        /// Rewrites the whole file in place through the stream the caller already has open, so no
        /// second handle is needed.
        /// </summary>
        protected void WriteTaskParameters(FileStream taskFile, Dictionary<string, string> taskParams)
        {
            taskFile.Position = 0;
            taskFile.Write(taskParams.ToNameValueLines()
                .ToSingleLine()
                .ToUtf8());
            // Truncates to the bytes just written; for example, 50 bytes of old content replaced
            // by 30 would otherwise leave 20 stale bytes at the end.
            taskFile.SetLength(taskFile.Position);
        }

        /// <summary>
        /// Moves an open queue file into the completed folder under the name TaskID plus the
        /// original extension, such as "&lt;guid&gt;.Backup". Passing null parameters, or
        /// parameters without a TaskID, creates a new ID and forces the content to be rewritten.
        /// </summary>
        protected void RemoveTaskFile(FileStream taskFile, Dictionary<string, string> taskParams, bool writeOutput = false)
        {
            string taskId;
            if (taskParams == null)
            {
                taskId  = Guid.NewGuid()
                    .ToString();
                // A fresh case-insensitive dictionary holding only the generated TaskID is what
                // gets written to the file.
                taskParams = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { "TaskID", taskId } };
                writeOutput = true;
            }
            else if (!taskParams.TryGetValue("TaskID", out taskId))
            {
                taskId = Guid.NewGuid()
                    .ToString();
                taskParams["TaskID"] = taskId;
                writeOutput = true;
            }

            // Does nothing when the folder already exists, and makes the rename target valid the
            // first time.
            Directory.CreateDirectory(Globals.BaseSettings.CompletedTaskPath);
                var filePath = Path.Combine(Globals.BaseSettings.CompletedTaskPath, taskId + Path.GetExtension(taskFile.Name));
            lock (TaskFileLock)
            {
                // Writing before the rename and close keeps the content update and the move
                // together under the lock.
                if (writeOutput)
                {
                    WriteTaskParameters(taskFile, taskParams);
                }

                Storage.FileSystem.RenameOpenFile(taskFile.GetHandleSafely(), taskFile.Name, filePath, true);
                taskFile.Close();
            }
        }

        /// <summary>
        /// Marks the open file for deletion when its handle closes, then closes it, so the file is
        /// removed without a second open.
        /// </summary>
        protected void DeleteTaskFile(FileStream taskFile)
        {
            lock (TaskFileLock)
            {
                Storage.FileSystem.DeleteOpenFileOnClose(taskFile.SafeFileHandle, taskFile.Name);
                taskFile.Close();
            }
        }

        /// <summary>
        /// The base form is "&lt;TaskID&gt;.&lt;taskType&gt;"; scheduledTime is not used here but
        /// is passed to overrides. Because args is not passed by ref, any ID created here reaches
        /// only the local copy, so callers should set the ID first.
        /// </summary>
        protected virtual string ComposeTaskFileName<T>(T taskType, Dictionary<string, string> args, DateTime scheduledTime) where T : struct, IConvertible
        {
            return $"{GetOrSetTaskId(ref args)}.{taskType}";
        }

        public Guid QueueTask<T>(T taskType, Dictionary<string, string> args, DateTime? scheduledTime = null) where T : struct, IConvertible
        {
            scheduledTime = scheduledTime ?? DateTime.UtcNow;
            // Setting the ID before composing the name makes the file name and the TaskID in the
            // content agree.
            GetOrSetTaskId(ref args);
            var fileName = ComposeTaskFileName(taskType, args, scheduledTime.Value);

            var taskId = CreateTaskFile(fileName, taskType, args, scheduledTime);
            // Tells a running CheckTaskQueue loop to make another pass.
            NewTasksQueued = true;
            return taskId;
        }

        /// <summary>
        /// Reschedules an existing queue file by setting its last write time, after checking that
        /// its parameters match. It returns the file's TaskID, writing a new one first if needed.
        /// The taskType delegate is only called to build a conflict message.
        /// </summary>
        private Guid UpdateTaskScheduledTime(FileInformation file, DateTime scheduledTime, Dictionary<string, string> args, Func<string> taskType)
        {
            try
            {
                using (var writeTaskFileStream = Storage.FileSystem.OpenFile(file.FullPath, FileMode.Open, FileAccess.ReadWrite,
                                                                             FileShare.ReadWrite, FileOptions.SequentialScan | FileOptions.WriteThrough))
                {
                    // This parse uses the dictionary's default comparer, unlike the
                    // case-insensitive parse in the fallback below.
                    var taskParameters = writeTaskFileStream.ContentsAsString()
                        .ToNameValueList();
                    if (!taskParameters.TryGetValue("TaskID", out var existingTaskId) || existingTaskId.IsNullOrEmpty() ||
                        !Guid.TryParse(existingTaskId, out var taskId))
                    {
                        taskId = Guid.NewGuid();
                        taskParameters["TaskID"] = taskId.ToString();
                        writeTaskFileStream.Position = 0;
                        writeTaskFileStream.Write(taskParameters.ToNameValueLines()
                                                      .ToSingleLine()
                                                      .ToUtf8());
                        writeTaskFileStream.SetLength(writeTaskFileStream.Position);
                    }

                    // A file with the same name but different non-temporary parameters is a
                    // different task, so queueing fails instead of merging them.
                    if (!CompareTaskParameters(args, taskParameters))
                    {
                        throw new TaskConflictException("Could not queue {0} task: a task exists with different parameters".FormatWith(taskType()));
                    }


                    // Setting the timestamp through the open handle is what moves the task's
                    // schedule, since CheckTaskQueue reads the schedule from the last write time.
                    Storage.FileSystem.SetLastWriteTimeUtc(writeTaskFileStream.GetHandleSafely(), scheduledTime);
                    NewTasksQueued = true;
                    Logger.Debug("Updated scheduled time to {0} for task file {1}", scheduledTime, file.FullPath);
                    return taskId;
                }
            }
            catch (FileNotFoundException)
            {
                // Missing files and conflicts are rethrown unchanged so CreateTaskFile and
                // QueueTask can handle them by type.
                throw;
            }
            catch (TaskConflictException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure, such as a sharing violation while CheckTaskQueue holds the
                // file, falls back to a read-only open that allows other readers, writers and
                // deletion.
                Logger.Debug(ex, "Unable to set the scheduled time for task file {0}", file.FullPath);
                using (var readTaskFileStream = Storage.FileSystem.OpenFile(file.FullPath, FileMode.Open, FileAccess.Read,
                                                                            FileShare.Delete | FileShare.Read | FileShare.Write, FileOptions.SequentialScan))
                {
                    var taskParameters = readTaskFileStream.ContentsAsString()
                        .ToNameValueList(StringComparer.OrdinalIgnoreCase);


                    // In this fallback the schedule is left as it is; the existing task is only
                    // confirmed to match.
                    if (!CompareTaskParameters(args, taskParameters))
                    {
                        throw new TaskConflictException("Could not queue {0} task: a task exists with different parameters".FormatWith(taskType()));
                    }

                    if (!taskParameters.TryGetValue("TaskID", out var existingTaskId))
                    {
                        Logger.Debug("Task file {0} did not contain a TaskID parameter".FormatWith(file.FullPath));
                        throw new TaskConflictException("An existing task was found but did not contain a Task Id");
                    }

                    if (!Guid.TryParse(existingTaskId, out var taskId))
                    {
                        Logger.Debug("Task file {0} did not contain a valid TaskID parameter".FormatWith(file.FullPath));
                        throw new TaskConflictException("An existing task was found but did not contain a valid Task Id");
                    }


                    // The existing ID is returned even though the schedule was not updated.
                    return taskId;
                }
            }
        }

        /// <summary>
        /// Symmetric comparison that skips TaskID and temporary parameters: every remaining key on
        /// either side must exist on the other with an equal value. Values compare
        /// case-sensitively; key lookups use each dictionary's own comparer. Example: {A=1,
        /// Attempt=3} matches {A=1, Status=Done, TaskID=x}, but not {A=2} or {A=1, B=2}.
        /// </summary>
        private bool CompareTaskParameters(Dictionary<string, string> required, Dictionary<string, string> existing)
        {
            if (required != null)
            {
                foreach (var kvp in required)
                {
                    if (kvp.Key.Equals("TaskID", StringComparison.OrdinalIgnoreCase) || IsTemporaryParameter(kvp.Key))
                        continue;
                    string value;
                    // A null existing set fails as soon as required holds any non-skipped key.
                    if (existing == null || !existing.TryGetValue(kvp.Key, out value) || !kvp.Value.Equals(value))
                    {
                        return false;
                    }
                }
            }

            if (existing != null)
            {
                foreach (var kvp in existing)
                {
                    if (kvp.Key.Equals("TaskID", StringComparison.OrdinalIgnoreCase) || IsTemporaryParameter(kvp.Key))
                        continue;
                    string value;
                    // When both sides are null, or hold only skipped keys, the method returns
                    // true.
                    if (required == null || !required.TryGetValue(kvp.Key, out value) || !kvp.Value.Equals(value))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Virtual so derived managers can add their own run-only parameters to the comparison
        /// exclusions.
        /// </summary>
        protected virtual bool IsTemporaryParameter(string parameterName)
        {
            if (temporaryParameters.Contains(parameterName))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Creates a queue file, or reschedules it when a file with the same name already exists,
        /// and returns its TaskID. A conflict or any failure other than a vanished file is rethrown
        /// to the caller.
        /// </summary>
        protected Guid CreateTaskFile<T>(string taskFileName, T taskType, Dictionary<string, string> args, DateTime? scheduledTime = null)
        {
            scheduledTime = scheduledTime ?? DateTime.UtcNow;
            var filePath = Path.Combine(Globals.BaseSettings.TaskQueuePath, taskFileName);

            var taskFile = filePath.GetEntry();
            if (taskFile != null)
            {
                Logger.Info("Task {0} is already in the queue", taskType);
                try
                {
                    return UpdateTaskScheduledTime(taskFile, scheduledTime.Value, args, () => taskType.ToString());
                }
                catch (FileNotFoundException ex)
                {
                    Logger.Debug(ex, "Task file no longer exists {0}", taskFile.FullPath);
                }
                catch (Exception ex)
                {
                    Logger.Debug(ex, "Unable to update the scheduled task {0}", taskFile.FullPath);
                    throw;
                }
            }

            // Ensures the TaskID written into the content is the ID returned.
            var taskId = GetOrSetTaskId(ref args);
            try
            {
                Logger.Trace("Queuing Task {0}", taskType);
                // The scheduled time is passed to SaveToFile along with the content.
                args.ToNameValueLines()
                    .ToSingleLine()
                    .SaveToFile(filePath, Encoding.UTF8, scheduledTime ?? DateTime.UtcNow);
                Logger.Debug("Taskfile {0} has been queued", filePath);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Unable to create task {0} at {1}", taskType, filePath);
                throw;
            }

            return taskId;
        }

        /// <summary>
        ///     Queue a task to be executed at the next available opportunity on a remote StorageServer.
        /// </summary>
        /// <param name="task">Enum task to execute</param>
        /// <param name="remoteServerIpPort">The Ip:Port of the remote StorageServer</param>
        /// <param name="args">
        ///     A dictionary of parameters to include in the task file. 
        ///     This must include enough parameters in order determine uniqueness for deduplication
        /// </param>
        /// <returns>The unique id generated for this queued task</returns>
        public Guid QueueTaskOnRemoteServer(StorageServerTasks task, string remoteServerIpPort, Dictionary<string, string> args)
        {
            if (remoteServerIpPort.IsNullOrEmpty())
                throw new ArgumentException("Remote server address must be specified");

            Guid taskId;
            var taskName = task.GetDescription();
            if (args == null)
            {
                taskId = Guid.NewGuid();
                // This dictionary uses the default key comparer, so later lookups on it are
                // case-sensitive.
                args= new Dictionary<string, string>(4)
                      {
                          { "TaskID", taskId.ToString() },
                          { "Task", taskName },
                          { "Server", remoteServerIpPort },
                      };
                var user = Globals.CallContext.UserName;
                // InitiatedBy is added only when the call context has a user name.
                if(!user.IsNullOrEmpty())
                    args["InitiatedBy"] = user;
            }
            else
            {
                // An existing TaskID is kept only if it parses as a GUID; otherwise a new one
                // replaces it.
                if (!args.TryGetValue("TaskID", out var taskIdStr) || !Guid.TryParse(taskIdStr, out taskId))
                {
                    taskId = Guid.NewGuid();
                    args["TaskID"] = taskId.ToString();
                }

                args["Task"] = taskName;
                args["Server"] = remoteServerIpPort;
                if (!args.ContainsKey("InitiatedBy"))
                {
                    var user = Globals.CallContext.UserName;
                    if (!user.IsNullOrEmpty())
                        args["InitiatedBy"] = user;
                }
            }


            // create a new task to be run on the remote server (another task will be used to perform the actual task)
            var taskFileName = $"{taskId}.{StorageServerTasks.QueueTask}";
            
            var filePath = Path.Combine(Globals.BaseSettings.TaskQueuePath, taskFileName);
            // Draws new IDs until the name is free in both folders, since a completed file with
            // the same name would be overwritten when this task finishes. The TaskID parameter is
            // updated each time so content and file name agree.
            while (filePath.Exists() || 
                   Path.Combine(Globals.BaseSettings.CompletedTaskPath, taskFileName).Exists())
            {
                taskId = Guid.NewGuid();
                args["TaskID"] = taskId.ToString();
                taskFileName = $"{taskId}.{StorageServerTasks.QueueTask}";
                filePath = Path.Combine(Globals.BaseSettings.TaskQueuePath, taskFileName);
            }

            // No scheduled time is given, so this task is due as soon as the queue is checked.
            args.ToNameValueLines()
                .ToSingleLine()
                .SaveToFile(filePath);
            Logger.Debug("Created task {0} to queue {1} on {2}", taskId, taskName, remoteServerIpPort);
            NewTasksQueued = true;
            return taskId;
        }

        /// <summary>
        /// Queues a task from a raw file name and parameter text. An existing file is rescheduled
        /// to now, or rejected with a conflict when updateIfExists is false. Otherwise the text
        /// gains a TaskID and InitiatedBy if they are missing.
        /// </summary>
        public Guid QueueTask(string taskFileName, string taskParams, bool updateIfExists = true)
        {
            var filePath = Path.Combine(Globals.BaseSettings.TaskQueuePath, taskFileName);

            var taskFile = filePath.GetEntry();
            if (taskFile != null)
            {
                if(!updateIfExists)
                    throw new TaskConflictException("Task is already in the queue");
                try
                {
                    var args = taskParams.ToNameValueList();
                    // The delegate takes the task name from the file extension and uses "unknown"
                    // when there is none.
                    return UpdateTaskScheduledTime(taskFile, DateTime.UtcNow, args, () => Path.GetExtension(taskFile.Name)?.TrimStart('.') ?? "unknown");

                }
                catch (FileNotFoundException ex)
                {
                    Logger.Debug(ex, "Task file no longer exists {0}", taskFile.FullPath);
                }
                catch (Exception ex)
                {
                    Logger.Debug(ex, "Unable to update the scheduled task {0}", taskFile.FullPath);
                    throw;
                }
            }

            Guid taskId;
            if (taskParams.IsNullOrEmpty())
            {
                taskId = Guid.NewGuid();
                // Empty parameter text becomes two CRLF-separated lines holding the new ID and the
                // current user.
                taskParams = $"TaskID={taskId}\r\nInitiatedBy={Globals.CallContext.UserName}";
            }
            else
            {
                var args = taskParams.ToNameValueList();
                if (!args.TryGetValue("TaskID", out var taskIdStr) || !Guid.TryParse(taskIdStr, out taskId))
                {
                    taskId = Guid.NewGuid();
                    args["TaskID"] = taskId.ToString();
                    // The text is rebuilt only when a parameter was added; text that already has a
                    // valid TaskID and InitiatedBy is saved exactly as given.
                    taskParams = args.ToNameValueLines()
                        .ToSingleLine();
                }

                if (!args.ContainsKey("InitiatedBy"))
                {
                    args["InitiatedBy"] = Globals.CallContext.UserName;
                    taskParams = args.ToNameValueLines()
                        .ToSingleLine();
                }
            }
            taskParams.SaveToFile(filePath);
            NewTasksQueued = true;
            return taskId;

        }

        /// <summary>
        /// Deletes completed task files older than their retention period. Age is counted from
        /// TimeCompleted, parsed in round-trip "o" format, or from the file's last write time.
        /// Retention is HoursToKeepCompleteTasks unless the file's MinutesToKeepCompleteTask
        /// overrides it. Example: with 24 hours configured, a file with
        /// MinutesToKeepCompleteTask=30 completed 45 minutes ago is deleted.
        /// </summary>
        public void DeleteOldCompletedTasks()
        {
            try
            {
                var deletedCount = 0;
                var hours = Globals.BaseSettings.HoursToKeepCompleteTasks;
                Logger.Debug($"Scanning for completed tasks older than {hours} hours");
                var tasks = Globals.BaseSettings.CompletedTaskPath.GetEntries()
                    .OrderByDescending(file => file.LastWriteTimeUtc);
                var utcNow = DateTime.UtcNow;
                foreach (var task in tasks)
                {
                    try
                    {
                        // Opening read-write with read sharing fails while another handle writes
                        // the file; that file is logged below and retried on a later run.
                        using (var taskFile = Storage.FileSystem.OpenFile(task.FullPath, FileMode.Open, FileAccess.ReadWrite,
                                                                  FileShare.Read, FileOptions.SequentialScan))
                        {
                            var taskParams = taskFile.ContentsAsString()
                                .ToNameValueList(StringComparer.OrdinalIgnoreCase);
                            var taskCompleteTime = task.LastWriteTimeUtc;
                            if (taskParams.TryGetValue("TimeCompleted", out var parsedTime))
                            {
                                taskCompleteTime = parsedTime.ToDateTime("o");
                            }

                            var keepLogDuration = TimeSpan.FromHours(hours);
                            if (taskParams.TryGetValue("MinutesToKeepCompleteTask", out var minuteStr))
                            {
                                keepLogDuration = TimeSpan.FromMinutes(minuteStr.ToInt());
                            }

                            if (utcNow - taskCompleteTime >= keepLogDuration)
                            {
                                // The file is deleted when the using block closes the handle.
                                Storage.FileSystem.DeleteOpenFileOnClose(taskFile.SafeFileHandle, taskFile.Name);
                                deletedCount++;
                                Logger.Debug("Deleting completed task {0}", task.Name);
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        // A failure on one file is logged and the scan continues with the next.
                        Logger.Warn(ex, $"Could not delete the completed task {task}");
                    }
                }

                if (deletedCount == 0)
                {
                    Logger.Debug("No completed tasks were deleted");
                }
                else
                {
                    Logger.Debug("{0} deleted", deletedCount.QuantStr("completed task"));
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Could not complete DeleteOldCompletedTasks");
            }
        }

        /// <summary>
        /// Cancels a queued task by moving its file into the completed folder under the same name,
        /// then marking it Terminated. It returns true when the file was moved or was already gone,
        /// and false on any other failure.
        /// </summary>
        public bool RemoveTaskFile(string fileName)
        {
            try
            {
                FileStream taskFile;
                lock (TaskFileLock)
                {
                    taskFile = Storage.FileSystem.OpenFile(Path.Combine(Globals.BaseSettings.TaskQueuePath, fileName),
                                                           FileMode.Open, FileAccess.ReadWrite,
                                                           FileShare.Read);
                }

                try
                {
                    // The rename happens before the content is rewritten, so the Terminated status
                    // is written to the file in its completed location.
                    Storage.FileSystem.RenameOpenFile(taskFile.GetHandleSafely(), taskFile.Name, Path.Combine(Globals.BaseSettings.CompletedTaskPath, fileName),
                                                      true);

                    var taskParams = taskFile.ContentsAsString()
                        .ToNameValueList(StringComparer.OrdinalIgnoreCase);
                    taskParams["Status"] = TaskStatus.Terminated.ToString();
                    WriteTaskParameters(taskFile, taskParams);
                    // Runs the cleanup hook only after the file is moved and marked Terminated.
                    CleanupCanceledQueuedTask(fileName, taskParams);

                }
                finally
                {
                    taskFile.Close();
                }

                return true;
            }
            catch (FileNotFoundException)
            {
                // A file that no longer exists counts as removed.
                return true;
            }
            catch (Exception ex)
            {
                Logger.Info(ex, "Could not remove task {0} from task queue", fileName);
                return false;
            }
        }

        /// <summary>
        /// Empty hook that derived managers can override to undo work linked to a cancelled task.
        /// </summary>
        public virtual void CleanupCanceledQueuedTask(string fileName, Dictionary<string, string> taskParams)
        {

        }

        /// <summary>
        /// Maps a task value to an activity type: zero becomes AccountMaintenance, and larger
        /// values are divided by ten until they are 20 or less. Example: 153 becomes 15, and 2105
        /// becomes 210, then 21, then 2.
        /// </summary>
        protected virtual ActivityType TaskToActivity<T>(T task) where T : struct, IConvertible
        {
            var taskValue = task.ToInt32(null);
            if (taskValue == 0)
                return ActivityType.AccountMaintenance;
            while (taskValue > 20)
                taskValue /= 10;

            return (ActivityType)taskValue;

        }

        /// <summary>
        /// Makes sure the parameters hold a GUID TaskID and returns it. A null dictionary is
        /// replaced through ref with a new one, and a missing, empty or invalid value is
        /// overwritten.
        /// </summary>
        public Guid GetOrSetTaskId(ref Dictionary<string, string> taskParameters)
        {
            Guid taskId;
            if (taskParameters == null)
            {
                taskId = Guid.NewGuid();
                // The new dictionary uses the default, case-sensitive key comparer.
                taskParameters = new Dictionary<string, string> { { "TaskID", taskId.ToString() } };
            }
            else if (!taskParameters.TryGetValue("TaskID", out var taskIdStr)
                     || taskIdStr.IsNullOrEmpty()
                     || !Guid.TryParse(taskIdStr, out taskId))
            {
                taskId = Guid.NewGuid();
                taskParameters["TaskID"] = taskId.ToString();
            }

            return taskId;
        }
    }
}
