using System;
using System.IO;
using System.Collections.Generic;
using NLog;
using Renvinex.Utilities;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.FileSystem;
using Renvinex.Utilities.Strings;
using Renvinex.Utilities.Streams;
using Garmevan.StoragePlatform.Common.Enums;
using static Garmevan.StoragePlatform.Common.Globals;
using Garmevan.StoragePlatform.Common.Exceptions;
using Garmevan.StoragePlatform.StorageServer.Properties;
using Garmevan.StoragePlatform.StorageServer.SingleInstanceStorage;

namespace Garmevan.StoragePlatform.StorageServer.Tasks.Mirror
{
	/// <summary>
	/// Reads a catch-up file (from a remote file or one that was downloaded) and synchronises the
	/// remote account with the copy here at storage server.
	/// </summary>
	public class MirrorReceiveCatchup : BackgroundTask
	{
		private string catchupDir;

		//---------------------------------------------------------------------------------
		// CTOR
		//---------------------------------------------------------------------------------
		public MirrorReceiveCatchup(FileStream taskFile)
			: base(taskFile)
		{
			activityType = ActivityType.Mirror;
			LogContext["color"] = BaseSettings.MirrorColor;

			ProhibitedConcurrentTasks.Add(ActivityType.Mirror);
			ProhibitedConcurrentTasks.Add(ActivityType.BriefCaseCollector);
			ProhibitedConcurrentTasks.Add(ActivityType.Backup);
			ProhibitedConcurrentTasks.Add(ActivityType.ComputerPruning);
		}


		//--------------------------------------------------------------------------------------------------
		// Execute - perform the catch-up
		//--------------------------------------------------------------------------------------------------
		/// <summary>
		/// When this task runs, it is passed a single parameter CatchupDir, which is the full-path name of
		/// where the catch-up files were downloaded and are to be processed from.
		/// From there, the structure is the same as all other remote storage folders (we can jump straight to
		/// copying files into corresponding subfolders since none exist yet).
		/// </summary>
		public override void Execute()
		{
			// Each immediate subfolder of catchupDir is treated as one account, named by its
			// account GUID.
			LogDebug("MirrorReceiveCatchup started for generation 1 account");
			if (!taskParams.TryGetValue(@"CatchupDir", out catchupDir))
				throw new Exception(Resources.Mirror_catch_up_source_directory_not_set_);
			if (!Directory.Exists(catchupDir))
				throw new Exception(Resources.Mirror_catch_up_source_directory_x_does_not_exist.FormatWith(catchupDir));

			LogInfo(Resources.Starting_Mirror_receive_catch_up_Source_directory_x, catchupDir);

			var directories = Directory.GetDirectories(catchupDir);

			// One list is reused across accounts; it is cleared after each queued export so hashes
			// are never queued twice.
			List<byte[]> filesToExport = new List<byte[]>();

			// First, find all accounts....

			// (We can't just handle each backup independently, because some backups may share files, and we don't
			// want to export a file to the Global datafolder until all accounts have brought that file across).

			for (int startIndex = 0; startIndex < directories.Length; startIndex++)
			{
				string importBackupAccountFolder = directories[startIndex];

				string backupAccountGuid = Path.GetFileName(importBackupAccountFolder);
				if (backupAccountGuid.IsNullOrEmpty())
				{
					LogWarn(Resources.Could_not_import_mirror_catching_from_folder__0_, importBackupAccountFolder);
					continue;
				}

				// AccountDir is set before AccountGuid so a missing directory skips the account
				// without changing the current identity.
				AccountDir = ssFactory.CreateAccountManager().GetAccountDirectory(backupAccountGuid);
				if (!Directory.Exists(AccountDir))
				{
					LogWarn(Resources.Could_not_import_mirror_catch_up_for_account_x_account_directory_does_not_exist_on_this_mirror_server,
						backupAccountGuid);
					continue;
				}

				AccountGuid = backupAccountGuid;

				try
				{
					// Initialise may either return false or throw; both skip the account, and
					// neither has taken the lock yet.
					if (!Initialise(backupAccountGuid)) // set up account settings
					{
						LogWarn(Resources.Could_not_initialise_account__0__for_mirror_catchup, backupAccountGuid);
						continue;
					}
				}
				catch (Exception e)
				{
					Logger.Error(e, Resources.Could_not_initialise_account__0__for_mirror_catchup, backupAccountGuid);
					continue;
				}

				string globalDir = this.GlobalDataDir;
				// The lock is taken only after initialisation succeeds, so every continue above it
				// leaves nothing to release.
				if (!activityManager.AccountLogin(ActivityType.Mirror, this))
				{
					LogWarn(Resources.Could_not_import_mirror_catch_up_for_account_x_account_is_locked, backupAccountGuid);
					continue;
				}

				// The "account x of y" prefix appears only when more than one account is
				// processed; for example, with 3 folders the second reads "2 of 3".
				if (directories.Length > 1)
				{
					MessagePrefix = Resources.Account_x_of_y.FormatWith((startIndex + 1).ToString("N0"), directories.Length.ToString("N0"));
				}

				try
				{
					string catchupFolder = catchupDir.CombinePath(backupAccountGuid);
					string catchupFileName = catchupFolder.CombinePaths(@"Data.A5Files");
					// The data-index path needs both an existing index file and a data key;
					// otherwise files are placed loosely in DataDir.
					if (File.Exists(DataDir.CombinePath(@"DataIndex.dat")) && dataKey != null)
						ImportUsingDataIndex(catchupFileName, globalDir, filesToExport, catchupFolder);
					else
						ImportWithoutDataIndex(catchupFileName, catchupFolder, globalDir, filesToExport);

					// Must handle the orphaned .Added files in the Backup\ folder..

					RemoveAddedFromIndexes(); //After all files have been imported and cleaned up, remove the .Added datafiles from the indexes.

					// Use filesToExport as a means of signalling if any files were properly indexed.
					if (filesToExport.Count > 0)
					{
						QueueExportToGlobal(filesToExport);
						filesToExport.Clear();
					}

					// The import folder is deleted only after a successful import; an exception
					// leaves it in place for a later rerun.
					DeleteImportFolder(backupAccountGuid);

					LogInfo(Resources.Done);
				}
				finally
				{
					activityManager.AccountLogout(this);
				}
			}
			// AccountGuid is cleared so that no later logging or login is attributed to the last
			// account.
			AccountGuid = null;
			isTaskDone = true;
		}


		//---------------------------------------------------------------------------------
		private void DeleteImportFolder(string account)
		{
			string path = Path.Combine(catchupDir, account);
			LogInfo(Resources.Deleting_import_folder_x, path);
			// Contents are removed first because Directory.Delete without recursion fails on a
			// non-empty folder.
			Storage.FileSystem.DeleteDirectoryContents(Path.Combine(catchupDir, account));
			Directory.Delete(Path.Combine(catchupDir, account));
		}


		///<summary>Removes the .Added suffix from the datafiles in the Backup folder</summary>
		private void RemoveAddedFromIndexes()
		{
			var addedFiles = Storage.FileSystem.GetEntries(BackupDir, returnDirectories: ReturnDirectories.No,
				searchOption: SearchOption.TopDirectoryOnly, filter: file => file.ExtensionIs(@".Added"));
			foreach (var addedFile in addedFiles)
			{
				var original = addedFile.FullPath;
				// Passing null to ChangeExtension strips the final extension, so "x.idx.Added"
				// becomes "x.idx".
				Storage.MoveFile(original, Path.ChangeExtension(original, null));
			}

			if (LocalSettings != null)
			{
				// Once the .Added files are promoted, the pending index flag is cleared and saved
				// so the rebuild is not repeated.
				LocalSettings.DataIndexPending = false;
				SaveLocalSettings();
			}
		}


		//---------------------------------------------------------------------------------
		/// <summary>
		/// Imports a backup as generation DOESN'T HAVE SU data, i.e. there are no hard-links....
		/// </summary>
		private void ImportWithoutDataIndex(string catchupFileName, string receiveDir, string globalDir, ICollection<byte[]> filesToExport)
		{
			Directory.CreateDirectory(DataDir);
			Directory.CreateDirectory(BackupDir);

			// The catch-up file is consumed and deleted first, so the folder scan below no longer
			// includes it.
			ImportFromCatchupFile(catchupFileName, globalDir, filesToExport);

			int generation = AccountSettings.Generation;
			IEnumerable<FileInformation> fileInfos
				= Storage.FileSystem.GetEntries(receiveDir, returnDirectories: ReturnDirectories.No, searchOption: SearchOption.AllDirectories, filter: null);
			SetMessageAndLog(Resources.Importing_files_from_catch_up_folder_x, receiveDir);
			StartProgress(-1, true, Resources.file);
			foreach (var fileInfo in fileInfos)
			{
				if (Terminated) throw new OperationCanceledException();
				dataPosition++;

				string fullPath = fileInfo.FullPath;
				// e.g. Data\a8\74\5e\d14...da5aaaf   (relative to receiveDir)
				string receivedFile = fullPath.Substring(receiveDir.Length + 1);
				try
				{
					string destPath = AccountDir.CombinePath(receivedFile);
					Storage.MoveFile(fullPath, destPath);

					if (globalDir != null)
					{
						// Only files named "Data" can go to global storage
						bool canExport = receivedFile.IndexOf('.') < 0 && receivedFile.StartsWith(@"Data", StringComparison.OrdinalIgnoreCase);

						if (canExport)
						{
							using (FileStream file = Storage.ReadFile(destPath, FileShare.ReadWrite))
							{
								// Generation 3 and later use a different data file format, so
								// eligibility is checked by the matching reader.
								if (generation < 3)
								{
									if (DataFileGen1.QualifiesForGlobalStorage(file))
									{
										filesToExport.Add(Storage.GetHashFromBucketFileName(receivedFile, true));
									}
								}
								else if (DataFileGen3.QualifiesForGlobalStorage(file))
								{
									filesToExport.Add(Storage.GetHashFromBucketFileName(receivedFile, true));
								}
							}
						}
					}
				}
				catch (Exception ex)
				{
					LogException(LogLevel.Warn,
						string.Format(Resources.Unable_to_import_file_x_e, receivedFile, ex.Message), ex);
				}
			}
		}


		//---------------------------------------------------------------------------------
		/// <summary>
		/// Opens the Catch-up file and imports all files in it.
		/// </summary>
		private void ImportFromCatchupFile(string catchupFileName, string globalDir, ICollection<byte[]> filesToExport)
		{
			// A missing catch-up file is not an error; the method then does nothing and deletes
			// nothing.
			FileInformation entry = Storage.FileSystem.GetEntry(catchupFileName);
			if (entry != null)
			{
				int generation = AccountSettings.Generation;

				SetMessageAndLog(Resources.Importing_files_from_catch_up_file_x, catchupFileName);
				StartProgress(entry.Size);

				// Uncached stream not needed, since we're just reading it and moving each file to its own
				// filename.
				FileStream fileStream = Storage.ReadUncachedFile(catchupFileName);
				ByteCounterStream byteCountStream = new ByteCounterStream(fileStream, false) { OnProgress = UpdateProgress };
				using (SegmentStream catchupDataStream = new SegmentStream(byteCountStream, SegmentHeaderFormat.Bits24))
				{
					// Rename each file that is in the Catch-up filename.
					while (catchupDataStream.MoveToNextSegment())
					{
						if (Terminated) throw new OperationCanceledException();
						try
						{
							// Version identifier for the file format....
							int version = catchupDataStream.ReadByte();
							// A bad version is caught per segment and logged, and the loop moves
							// on to the next segment.
							if (version != 1)
								throw new InvalidDataException(@"Invalid catch-up file version: " + version);

							// File name hash...
							byte[] fileNameHash = catchupDataStream.ReadBytes(catchupDataStream.ReadByte());
							long fileLen64 = catchupDataStream.ReadInt64();
							// The sub-stream is limited to fileLen64 bytes, so copying it cannot
							// read into the next entry.
							SegmentStream fileStream64 = new SegmentStream(catchupDataStream, fileLen64, true);

							string destFile = DataDir.CombinePath(fileNameHash.GetBucketFileName());
							using (FileStream store = Storage.CreateUncachedFile(destFile))
							{
								fileStream64.CopyTo(store);

								// If the file is entirely new, we might have to export to the global data store.
								if (globalDir != null)
								{
									// The stream is rewound after the copy so the qualification
									// check reads the file from its start.
									store.Position = 0;
									if (generation < 3)
									{
										if (DataFileGen1.QualifiesForGlobalStorage(store))
										{
											filesToExport.Add(fileNameHash);
										}
									}
									else if (DataFileGen3.QualifiesForGlobalStorage(store))
									{
										filesToExport.Add(fileNameHash);
									}
								}
							}
						}
						catch (Exception e)
						{
							LogException(LogLevel.Warn,
								string.Format(Resources.Unable_to_import_file_x, e.Message), e);
						}
					}
				}
				// The catch-up file is deleted even if some entries failed, and those failures
				// were only logged.
				Storage.DeleteFile(catchupFileName, true);
			}
		}


		//---------------------------------------------------------------------------------
		private void ImportUsingDataIndex(string catchupFileName, string globalDir, List<byte[]> filesToExport,
			string receiveDir)
		{
			using (DataIndex dataIndex = GetValidDataIndex(@"MirrorReceiveCatchup"))
			{
				// Catch-up has either arrived as a file....
				if (File.Exists(catchupFileName))
				{
					ImportFromCatchupFileUsingDataIndex(catchupFileName, dataIndex, globalDir, filesToExport);
				}
				else //....or as a set of files in a folder.
				{
					ImportFromFoldersUsingDataIndex(receiveDir, dataIndex, globalDir, filesToExport);
				}
				// The index is always marked dirty because entries may have been changed by either
				// import path.
				dataIndex.IsDirty = true;
			}
		}


		//---------------------------------------------------------------------------------
		/// <summary>
		/// Looks through the index to determine which files are missing, and copies them from the
		/// Folders that they were downloaded to.
		/// </summary>
		private void ImportFromFoldersUsingDataIndex(string receiveDir, DataIndex dataIndex, string globalDir, List<byte[]> filesToExport)
		{
			int generation = AccountSettings.Generation;

			// Because Data Index entries do not point at any fixed filenames, we can get them in
			// an order more-suitable for processing speed. Since files are indexed by file hash
			// we might as well sort them by file name hash (which is very close to how the data
			// index is stored anyway).
			List<InstanceEntry> needFiles = dataIndex.GetMissingFiles();

			SetMessageAndLog(Resources.Sorting_data_index_in_file_name_order);
			DataIndex.SortEntriesByFileName(needFiles);

			SetMessageAndLog(Resources.Importing_files_from_catch_up_folder_x, receiveDir);
			StartProgress(needFiles.Count, true, Resources.file);
			foreach (InstanceEntry file in needFiles)
			{
				if (Terminated) throw new OperationCanceledException();
				dataPosition++;

				// The file name is derived from the entry's thumbprint, so received files are
				// found by hash and never by listing the folder.
				byte[] filenameHash = file.Thumbprint.GetHashForFileName();
				string fileName = filenameHash.GetBucketFileName();
				try
				{
					string importedFile = receiveDir.CombinePath(fileName);
					FileInformation fileInfo = Storage.FileSystem.GetEntry(importedFile);
					if (fileInfo != null)
					{
						// Files at or below SmallFileThreshold are appended to the small-file
						// container and their loose copy is deleted; larger ones are moved into
						// DataDir.
						if (fileInfo.Size <= SmallFileThreshold)
						{
							long volumeId;

							using (FileStream readStream = Storage.ReadUncachedFile(importedFile))
							{
								if (generation < 3)
								{
									volumeId
										= dataIndex.SmallFileContainer.AppendSmallFile(readStream, filenameHash);
								}
								else
								{
									volumeId
										= dataIndex.SmallFileContainer.AppendSmallFile(readStream, filenameHash);
								}
							}
							Storage.DeleteFile(importedFile, false);

							file.IsSmallFile = true;
							file.VolumeId = volumeId;
						}
						else
						{
							string destFile = DataDir.CombinePath(fileName);
							Storage.MoveFile(importedFile, destFile);

							// Patch entries and small files are never queued for global export.
							if (!file.IsPatch && globalDir != null)
							{
								filesToExport.Add(filenameHash);
							}
						}
					}
				}
				catch (Exception ex)
				{
					LogException(LogLevel.Warn,
						string.Format(Resources.Unable_to_import_file_x_e, fileName, ex.Message), ex);
				}
			}
		}


		//---------------------------------------------------------------------------------
		/// <summary>
		/// Opens the Catch-up file and imports all files in it.
		///
		/// Since each file's destination is entirely dependent on its name-hash and size, we can 
		/// pipeline the writes directly through to the destination files.
		/// </summary>
		private void ImportFromCatchupFileUsingDataIndex(string catchupFileName, DataIndex dataIndex, string globalDir,
			List<byte[]> filesToExport)
		{
			int generation = AccountSettings.Generation;

			// Because Data Index entries do not point at any fixed filenames, we can get them in
			// an order more-suitable for processing speed. Since files are indexed by file hash
			// we might as well sort them by file name hash (which is very close to how the data
			// index is stored anyway).
			List<InstanceEntry> allFiles = dataIndex.GetAllEntries();

			SetMessageAndLog(Resources.Sorting_data_index_in_file_name_hash_order);
			StartProgress(allFiles.Count, true, Resources.item);
			var sortedFiles
				= DataIndex.GetEntriesSortedByFileNameHash(allFiles, i => dataPosition = i);
			StopProgress();

			SetMessageAndLog(Resources.Importing_files_from_catch_up_file_x, catchupFileName);
			StartProgress(new FileInfo(catchupFileName).Length);

			FileStream fileStream = new UncachedFileStream(catchupFileName, FileMode.Open, FileAccess.Read, FileShare.Read, FileOptions.SequentialScan);
			ByteCounterStream byteCountStream = new ByteCounterStream(fileStream, false) { OnProgress = UpdateProgress };
			using (SegmentStream catchupDataStream = new SegmentStream(byteCountStream, SegmentHeaderFormat.Bits24))
			{
				// Read stream until we find end-of-catch-up-file.
				while (catchupDataStream.MoveToNextSegment())
				{
					if (Terminated) throw new OperationCanceledException();
					try
					{
						// Version identifier for the file format....
						int version = catchupDataStream.ReadByte();
						if (version != 1)
							throw new InvalidDataException(@"Invalid catch-up file version: " + version);

						// Filename hash...
						byte[] fileNameHash = catchupDataStream.ReadBytes(catchupDataStream.ReadByte());
						long fileLen64 = catchupDataStream.ReadInt64();
						SegmentStream fileStream64 = new SegmentStream(catchupDataStream, fileLen64, true);
						// FindInSortedList depends on sortedFiles being ordered by name hash;
						// entries not found in the index are skipped, but their bytes are still
						// consumed.
						int idx = sortedFiles.FindInSortedList(entry => fileNameHash.CompareTo(entry.Key));
						if (idx >= 0)
						{
							var matchingIndexEntry = sortedFiles[idx].Value;
							if (fileLen64 <= SmallFileThreshold)
							{
								long volumeId;

								if (generation < 3)
								{
									volumeId = dataIndex.SmallFileContainer.AppendSmallFile(fileStream64, fileNameHash);
									matchingIndexEntry.IsSmallFile = true;
									matchingIndexEntry.VolumeId = volumeId;
								}
								else
								{
									volumeId = dataIndex.SmallFileContainer.AppendSmallFile(fileStream64, fileNameHash);
									matchingIndexEntry.IsSmallFile = true;
									matchingIndexEntry.VolumeId = volumeId;
								}
							}
							else //this is a regular sized file
							{
								string destFile = DataDir.CombinePath(fileNameHash.GetBucketFileName());
								using (FileStream store = Storage.CreateUncachedFile(destFile))
								{
									fileStream64.CopyTo(store);
									// The flush happens before the index sync below, so it reads
									// the file fully written.
									store.Flush();
								}
								matchingIndexEntry.IsSmallFile = false;
							}

							// Legacy-format thumbprints are not synchronised; a sync failure is
							// only logged at debug and the file is still kept.
							if (!matchingIndexEntry.Thumbprint.IsLegacyFormat)
							{
								try
								{
									if (generation < 3)
										dataIndex.SyncEntryAndFileGen1(matchingIndexEntry, CancellationTokenSource.Token, globalDir);
									else
										dataIndex.SyncEntryAndFileGen3(matchingIndexEntry, CancellationTokenSource.Token, globalDir);
								}
								catch (Exception e)
								{
									LogException(LogLevel.Debug, string.Format(Resources.Exception_while_synchronising_data_index_with_file_e, e.Message), e);
								}
							}

							// IsSmallFile is read after the sync, since the sync may have changed
							// the entry.
							if (!matchingIndexEntry.IsSmallFile && !matchingIndexEntry.IsPatch && globalDir != null)
							{
								filesToExport.Add(fileNameHash);
							}
						}
					}
					catch (Exception ex)
					{
						LogException(LogLevel.Warn,
							string.Format(Resources.Unable_to_import_file_e, ex.Message), ex);
					}
				}
			}
			// The catch-up file is removed even when some segments failed to import.
			Storage.DeleteFile(catchupFileName, false);
		}
	}


}
