using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Extensions;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Web;
using Org.BouncyCastle.Security;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Exceptions;
using Renvinex.Utilities.FileSystem;
using static Renvinex.Utilities.Storage;
using Storage = Renvinex.Utilities.Storage;
using Renvinex.Utilities.Streams;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.StorageServer.Tasks
{
	public class BackupSnapshotUpload : Base
	{
		private readonly SPHttpSnapshotSession session;
		private readonly ISPSessionManager sessionManager;
		private bool loggedIn;
		private bool cancelled;

		public override string SecondaryTaskKey => session.BackupDate;

		public BackupSnapshotUpload(SPHttpSnapshotSession session, ISPSessionManager sessionManager)
		{
			this.session = session;
			this.sessionManager = sessionManager;

			this.activityType = ActivityType.SnapshotUpload;

			LogContext["color"] = Common.Globals.BaseSettings.BackupColor;

			ProhibitedConcurrentTasks.Add(ActivityType.VerifyOfflineData);
			ProhibitedConcurrentTasks.Add(ActivityType.SnapshotImport);

			Initialise(session.AccountGuid);
		}

		public override void Execute()
		{
			// Execute can be called again for a resumed upload; progress is only started once per
			// task instance.
			if (this.loggedIn) return;

			base.Execute();

			this.loggedIn = true;

			StartProgress(session.TotalSize, false, null, true);

			// Progress starts from bytes already completed in earlier attempts so a resumed upload
			// does not count them twice.
			dataPosition = session.CompletedSize;

			this.message = "Receiving snapshot files";
		}

		public override string GetTaskDescription()
		{
			return "Snapshot Upload";
		}

		public override void Dispose()
		{
			base.Dispose();

			if (cancelled)
			{
				sessionManager.DeleteSession(session.SessionName);
			}
		}

		public override void Terminate(bool removeFromQueue)
		{
			base.Terminate(removeFromQueue);

			if (removeFromQueue)
			{
				// Only a removal from the queue counts as a cancel; the session itself is deleted
				// later in Dispose.
				cancelled = true;
			}
		}

		public void SaveSnapshotFile(Stream stream, string fileName, long dataLength, long resumePosition, int? clientGeneration)
		{
			PeekStream snapshotStream = new PeekStream(stream, 10);

			if (clientGeneration == 3)
			{
				VeryifyEseSignature(fileName, snapshotStream);
			}

			// The file is opened at resumePosition, so its final length must be resume offset plus
			// new bytes, e.g. resume 4096 + 1000 received = 5096.
			long totalDataPlusResume = dataLength + resumePosition;

			using (FileStream fileStream = Storage.CreateFile(fileName, resumePosition))
			{
				this.LogTrace("Saving snapshot file {0} starting at {1} for {2} bytes", fileName, resumePosition, dataLength);

				long lastCopied = 0;
				// Progress advances by the delta since the last callback, not the running total,
				// so concurrent files add up correctly. Returning false stops the copy once the
				// task is terminated.
				snapshotStream.CopyTo(fileStream, dataLength, (bytesCopied, bytesTotal) =>
				{
					this.AdvancePositionThreadSafe(bytesCopied - lastCopied);
					lastCopied = bytesCopied;
					// Touching the session on every chunk keeps a long single-file upload from
					// letting the session expire.
					sessionManager.TouchSession(session, true);
					return !Terminated;
				});

				if (totalDataPlusResume != fileStream.Length)
				{
					throw new IncompleteFileException(fileName, totalDataPlusResume, fileStream.Length);
				}
			}

			// Several files may be saved at once against the same session, so the shared counter
			// is updated under a lock.
			lock (session)
			{
				session.CompletedSize += totalDataPlusResume;
			}

			sessionManager.SaveSession(session);
		}

		/// <summary>
		/// Check the signature to ensure that the ESE file is valid.
		/// If the signature is not found, the data is considered corrupt and an exception is thrown.
		/// </summary>
		/// <param name="fileName">filename and path of the ESE file</param>
		/// <param name="peekStream">the data stream that holds the ESE file</param>
		private void VeryifyEseSignature(string fileName, PeekStream peekStream)
		{
			MemoryStream peekedData = peekStream.PeekedData;
			var fileBuffer = peekedData.GetBuffer(); //10 byte array

			// The 10 peeked bytes are read into the peek buffer and then replayed into the saved
			// file after StopPeeking, so the signature check consumes nothing from the copied
			// data.
			peekStream.ReadBuffer(fileBuffer, 0, 10);
			peekStream.StopPeeking();

			if (!CheckEseSignatureBytes(fileBuffer))
			{
				string[] folder = fileName.SplitPath();
				string file;

				// For deep paths only the last three segments go into the message, keeping the
				// full server path out of it.
				if (folder != null && folder.Length > 2)
				{
					file = folder[(folder.Length - 3)] + @"\" + folder[(folder.Length - 2)] + @"\" + folder.LastItem();
				}
				else
				{
					file = fileName;
				}

				throw new SignatureException("Invalid signature in file: " + file + ")");
			}
		}

		/// <summary>
		/// Return true if the ESE signature is valid or false if is invalid
		/// </summary>
		/// <param name="fileBuffer">This files contents to be validated</param>
		/// <returns>A signature isValid</returns>
		private bool CheckEseSignatureBytes(byte[] fileBuffer)
		{
			var signature = new byte[] {0x41, 0x35}; //A5
			var pageSize = new byte[] {0x0D, 0x0A, 0x1A, 0x0A}; //'\r','\n',0x1A,'\n'

			// Bytes 0-1 must match the signature and bytes 4-7 the four-byte sequence; bytes 2-3
			// and 8-9 are not checked.
			if(!fileBuffer.Take(2).SequenceEqual(signature) || !fileBuffer.Skip(4).Take(4).SequenceEqual(pageSize))
			{
				return false;
			}

			return true;
		}

		public Guid QueueSnapshotImportTask()
		{
			this.LogDebug("Queueing a Task to import Snapshot files");

			string snapshotPath = RenameSnapshotUploadFolder(session.FolderLocation);

			if (String.IsNullOrWhiteSpace(snapshotPath))
				throw new DirectoryNotFoundException("The Snapshot upload folder does not exist");

			this.LogInfo("Received {0} in {1}", session.CompletedSize.ToSizeString(true), this.GetProgressTimeAndSpeed());

			//Log out before queuing the new task
			ActivityManager.Instance.AccountLogout(this);

			return CreateAndQueueTask(snapshotPath);
		}

		/// <summary>
		/// Account GUID is unknown until the Snapshot session is established, so the upload folder must be renamed to the accountGUID-servername.
		/// This allows the SnapshotUpload Task to be run using the first folder in the upload location.
		/// </summary>
		/// <param name="path">The current path to the upload folder, to be renamed</param>
		/// <exception cref="IOException">Thrown if the file or folder could not be moved</exception>
		internal string RenameSnapshotUploadFolder(string path)
		{
			if (!FileSystem.DirectoryExists(path))
			{
				this.LogDebug("A temporary Snapshot upload folder does not exist");
				return null;
			}

			//Contains the suffix .pending, so treat this as a new session
			if (path.EndsWith(".pending"))
			{
				string target = path.Replace(session.SessionName + ".pending", session.AccountGuid);

				//Folder to include in snapshot will be the one with the GUID at the start
				FileInformation serverFolder = FileSystem.GetEntries(path, ReturnDirectories.Yes).First();

				string clientFolder = FileSystem.GetEntries(serverFolder.FullPath, ReturnDirectories.Yes).First().Name;

				target = $"{target}-{clientFolder}"; //guid-servername

				FileSystem.MoveFileAndReplaceTarget(serverFolder.FullPath, target, true);
				FileSystem.DeleteDirectory(path, null);

				this.LogTrace("Pending Snapshot Upload folder {0} renamed to {1}", path, target);

				return target;
			}

			this.LogDebug("Existing Snapshot upload folder, renaming is not required");
			return path;
		}

		internal Guid CreateAndQueueTask(string snapshotPath)
		{
			var tasks = SSFactory.Instance.CreateTaskManager<SSTaskManager>();

			// DeleteSnapshot is passed as "true" so the import task removes the uploaded folder
			// once done.
			var taskArgs = new Dictionary<string, string> { { "SnapshotDir", snapshotPath }, { "SnapshotDate", session.BackupDate }, { "DeleteSnapshot", "true" } };

			var queueTaskId = tasks.QueueTask(StorageServerTasks.ColdSnapImport, accountGuid, taskArgs);

			LogDebug("Snapshot Import Task, Id {0}, successfully queued", queueTaskId);

			return queueTaskId;
		}
	}
}
