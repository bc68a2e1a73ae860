using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;

using Renvinex.Utilities;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Concurrency;
using Renvinex.Utilities.FileSystem;
using Renvinex.Utilities.Settings;
using Renvinex.Utilities.Streams;
using Renvinex.Utilities.Strings;

using Garmevan.StoragePlatform.Common.Cloud.Storage;
using Garmevan.StoragePlatform.Common.Events;
using static Garmevan.StoragePlatform.Common.Globals;
using Garmevan.StoragePlatform.StorageServer.Interface;
using Garmevan.StoragePlatform.StorageServer.SingleInstanceStorage;

using Azure;

using NLog;

using RSPath = Renvinex.Utilities.Strings.Formatting;

namespace Garmevan.StoragePlatform.StorageServer.Tasks
{
	public class CleanupSIS : BackgroundTask
	{
		private static CommonFileSystem RSF => Renvinex.Utilities.Storage.FileSystem;

		/// <summary>
		/// Progress runs over 65536 slots, one for each possible two-level bucket directory named
		/// by two hex pairs (00\00 to ff\ff). The same value is also passed as a buffer size when
		/// opening streams.
		/// </summary>
		private const int BUCKET_COUNT = 65536;

		/// <summary>
		/// Evaluates to 168. Files no larger than this are treated as invalid, and the read buffer
		/// is one byte larger (169), so header offsets 8 to 66 always fall inside it.
		/// </summary>
		private readonly int largestFixedHeaderSize = Math.Max(DataFileGen1.FIXED_HEADER_SIZE, 168);
		private CloudFileProperties cloudFileProperties;
		private bool gatherStatsOnly;
		private bool touchCloudFiles;
		private bool checkCloudFilesContentLength;
		private long filesDeleted;
		private long onDiskCount;
		private long onDiskCountDup;
		private long onDiskSize;
		private long onDiskSizeDup;
		private long onCloudCount;
		private long onCloudSize;
		private long protectedSize;
		private long protectedSizeDup;
		private bool checkFileHeaders;
		private long sizeDeleted;
		private List<string> accountGuidsToIC;

		/// <summary>
		/// Built lazily from the task parameter, so accounts queued by an interrupted earlier run
		/// are checked again on the next run.
		/// </summary>
		private List<string> AccountGuidsToIC
		{
			get
			{
				if (accountGuidsToIC == null)
				{
					if (taskParams.TryGetValue("AccountGuidsToIC", out string accountsToICString) && !accountsToICString.IsNullOrEmpty())
					{
						accountGuidsToIC = accountsToICString.CSVtoList<string>();
					}
					else
					{
						accountGuidsToIC = new List<string>();
					}
				}

				return accountGuidsToIC;
			}
		}

		public CleanupSIS(FileStream taskFile)
			: base(taskFile)
		{
			if (taskFile == null)
			{
				throw new ArgumentNullException(nameof(taskFile));
			}

			activityType = Common.Enums.ActivityType.Optimise;
			LogContext["color"] = BaseSettings.IntegrityColor;
		}

		public override string GetTaskDescription() { return Properties.Resources.Global_clean_up; }

		public override void Execute()
		{
			// Parse gatherStatsOnly flag, the default is false
			gatherStatsOnly = taskParams.GetValueOrDefault("GatherStatsOnly", false);

			touchCloudFiles = taskParams.GetValueOrDefault("TouchCloudFiles", false);
			checkCloudFilesContentLength = taskParams.GetValueOrDefault("CheckCloudFilesContentLength", false);

			// Parse the parameter that indicates that the .Global file should be checked for invalid headers.
			// If no parameter is set, the value is taken from SSGlobals.
			checkFileHeaders = taskParams.GetValueOrDefault("CheckHeaders", SSGlobals.Settings.GlobalStorageMayContainPatches);

			int cleanUpSleepTime = AppDotConfig.GetAppSetting<int>("CleanUpSleepTime", 0);

			// If the ignore disk utilisation options is true, act as if the percent is zero.
			int percentageThreshold = taskParams.GetValueOrDefault("IgnoreDiskSpaceTrigger", false) ? 0 : SSGlobals.Settings.DiskPercentFullCleanUpTrigger;

			// true if any invalid patches were found in Global storage
			bool anyInvalidFilesHeadersFound = false;

			bool cleanupHasRun = false;
			DateTime startTime = DateTime.UtcNow;

			foreach (string volume in SSGlobals.Settings.StorageVolumes)
			{
				if (percentageThreshold > 0)
				{
					SPDriveInfo driveInfo = Storage.GetDriveInfo(volume);
					if (driveInfo != null)
					{
						// Used-space percentage, truncated to an int. For example, 25 GB free of
						// 100 GB gives 75.
						int percentFull = (int)(100d - 100d * driveInfo.AvailableFreeSpace / driveInfo.TotalSize);
						if (percentFull < percentageThreshold)
						{
							LogInfo(Properties.Resources.No_need_to_optimise_volume_x_since_used_space_y_is_below_the_limit_of_z, volume, percentFull, percentageThreshold);
							continue;
						}
					}
				}

				// AccountGuid is set per volume, so the activity login is per volume. A second
				// clean-up of the same volume is skipped rather than run in parallel.
				AccountGuid = "<System>_Clean-up of " + Path.GetPathRoot(volume).TrimEnd(Path.DirectorySeparatorChar);
				if (!activityManager.AccountLogin(activityType, this))
				{
					LogInfo(Properties.Resources.Data_clean_up_already_in_progress);
					continue;
				}
				try
				{
					// Set before any work, so the summary and stats event are produced only if at
					// least one volume was actually entered.
					cleanupHasRun = true;
					SetMessageAndLog(Properties.Resources.Optimising_Global_Storage_x, volume);
					if (checkFileHeaders) { LogInfo(Properties.Resources.Patches_and_invalid_files_will_be_removed_from_Global_Storage); }
					// throttle back when running on a local drive
					using (SSGlobals.Settings.CleanUpUsingBackgroundIO ? Priority.StartBackgroundIO() : null)
					{
						// fast cleanup, suitable for a huge number of small patch files
						CleanupUsingDirectories(volume, cleanUpSleepTime, out bool invalidFilesHeadersFound);
						anyInvalidFilesHeadersFound |= invalidFilesHeadersFound;

						if (touchCloudFiles)
						{
							SSGlobals.Settings.StubGlobalLastTouched = DateTime.UtcNow;
						}
					}
					// Returning here still runs the finally block, so the logout always happens.
					// Integrity checks are queued there only if the task was not terminated or is
					// already marked done.
					if (Terminated) { return; }
				}
				finally
				{
					// On termination the account list stays in the task file, so a resumed run can
					// still queue the checks.
					if (!Terminated || isTaskDone)
					{
						if (AccountGuidsToIC.Count > 0)
						{
							// Queue a quick integrity check for each account that previously referenced a patch.
							LogWarn(Properties.Resources.Queueing_Quick_Integrity_Checks_for_accounts_affected_by_patches_in_Global_Storage_);

							List<string> gen2GuidsToCheck = new List<string>();
							List<string> otherGuidsToCheck = new List<string>();

							foreach (string guid in AccountGuidsToIC)
							{
								AccountSettings settings = AccountSettings.GetOrCreate(Formatting.CombinePaths(volume, guid, "Settings.txt"));
								// Accounts with generation below 3 are queued in a separate batch
								// from the rest, although the parameters are identical.
								if (settings.Generation < 3)
								{
									gen2GuidsToCheck.Add(guid);
								}
								else
								{
									otherGuidsToCheck.Add(guid);
								}

								string accountDescription = settings.AccountGroup + "\\" + settings.AccountName;
								LogWarn(Properties.Resources.Integrity_Check_has_been_queued_for_x, accountDescription);
							}

							if (gen2GuidsToCheck.Count > 0)
							{
								try
								{
									ISSTaskManager tm = ssFactory.CreateTaskManager<ISSTaskManager>();

									Common.Enums.StorageServerTasks taskType = Common.Enums.StorageServerTasks.BackupSanityCheck2;
									string guidCSV = Conversion.ToCSV(gen2GuidsToCheck);
									Dictionary<string, string> taskParameters = new Dictionary<string, string>
									{
										{ "CheckPatches", "false" },
										{ "FixErrors", "true" },
										{ "InitiatedBy", GetTaskDescription() +": Checks for patches in Global Storage" }
									};
									DateTime? queueStartTime = null;
									tm.QueueTask(taskType, guidCSV, taskParameters, queueStartTime);
								}
								catch (Exception ex)
								{
									Logger.Warn(ex);
								}
							}

							if (otherGuidsToCheck.Count > 0)
							{
								try
								{
									ISSTaskManager tm = ssFactory.CreateTaskManager<ISSTaskManager>();

									Common.Enums.StorageServerTasks taskType = Common.Enums.StorageServerTasks.BackupSanityCheck2;
									string guidCSV = Conversion.ToCSV(otherGuidsToCheck);
									Dictionary<string, string> taskParameters = new Dictionary<string, string>
									{
										{ "CheckPatches", "false" },
										{ "FixErrors", "true" },
										{ "InitiatedBy", GetTaskDescription() +": Checks for patches in Global Storage" }
									};
									DateTime? queueStartTime = null;
									tm.QueueTask(taskType, guidCSV, taskParameters, queueStartTime);
								}
								catch (Exception ex)
								{
									Logger.Warn(ex);
								}
							}

							// Removed and saved only after queueing, so a restart before this
							// point re-queues the checks instead of losing them.
							accountGuidsToIC = null;
							if (taskParams.ContainsKey("AccountGuidsToIC"))
							{
								taskParams.Remove("AccountGuidsToIC");
								UpdateTaskFile();
							}
						}
					}

					activityManager.AccountLogout(this);
				}
			}

			StopProgress();

			// Skipping the summary on termination keeps partial counts from being reported as a
			// full scan.
			if (!cleanupHasRun || Terminated)
			{
				isTaskDone = true;
				return;
			}

			// Task completed
			LogInfo(Properties.Resources.Global_clean_up_summary_x_processed_in_y, RSPath.QuantStr(onDiskCount, Properties.Resources.file), Dates.TimePeriod(DateTime.UtcNow - startTime));
			if (filesDeleted > 0)
			{
				LogInfo(Properties.Resources.Deleted_x__y__from_Global_Storage, RSPath.QuantStr(filesDeleted, Properties.Resources.file), RSPath.ToSizeStringTrimmed(sizeDeleted));
			}
			// The last figure is the space saved by single-instancing: the size counted once per
			// account reference, minus the size stored once.
			LogInfo(Properties.Resources.Global_stats, RSPath.QuantStr(onDiskCount - filesDeleted, Properties.Resources.file), RSPath.ToSizeString(onDiskSize), RSPath.ToSizeString(onDiskSizeDup - onDiskSize));
			if (onCloudCount > 0)
			{
				LogInfo("Cloud stats: " + RSPath.QuantStr(onCloudCount, Properties.Resources.file) + " occupying " + RSPath.ToSizeString(onCloudSize));
			}
			ISSEventManager eventManager = ssFactory.CreateEventManager();
			SisEventArgs eventArgs = new SisEventArgs
			{
				OnDiskCount = onDiskCount - filesDeleted,
				OnDiskCountDup = onDiskCountDup,
				OnDiskSize = onDiskSize,
				OnDiskSizeDup = onDiskSizeDup,
				OnCloudCount = onCloudCount,
				OnCloudSize = onCloudSize,
				ProtectedSize = protectedSize,
				ProtectedSizeDup = protectedSizeDup,
				Duration = TaskStartTime != null ? DateTime.UtcNow - TaskStartTime : null
			};

			eventManager.QueueEvent(eventArgs);

			// If the parameter was given for optimising the global storage, or it was set in the settings (e.g. from old patch update tool), but no invalid files were found in Global Storage...
			if (checkFileHeaders && !EncounteredErrors && SSGlobals.Settings.GlobalStorageMayContainPatches && !anyInvalidFilesHeadersFound)
			{
				// ...reset the server setting for checking global storage for invalid files
				SSGlobals.Settings.GlobalStorageMayContainPatches = false;
				ssFactory.CreateSettingsHelper().SaveSettings();
			}

			if (SSGlobals.Settings.StubGlobalFilesEnabled)
			{
				ISSTaskManager tm = ssFactory.CreateTaskManager<ISSTaskManager>();

				Common.Enums.StorageServerTasks taskType = Common.Enums.StorageServerTasks.StubGlobalFiles;
				tm.QueueTask(taskType);
			}
			isTaskDone = true;
		}

		private void CleanupUsingDirectories(string volume, int sleepTime, out bool foundPatchesInGlobal)
		{
			StartProgress(BUCKET_COUNT, true, Properties.Resources.file, true);
			showPosition = false;
			foundPatchesInGlobal = false;
			// Tracks the 1-based bucket index of the last directory seen, so the progress position
			// can jump across empty buckets.
			double directoryLocation = 1;
			byte[] buffer = new byte[largestFixedHeaderSize + 1];
			string globalStorage = RSPath.CombinePath(volume, ".Global");
			int globalStorageLength = globalStorage.Length;
			IEnumerable<FileInformation> files = RSF.GetEntries(globalStorage, ReturnDirectories.Files | ReturnDirectories.SubDirectories, SearchOption.AllDirectories);

			int invalidFilesHeadersCount = 0;
			int invalidPatchCount = 0;
			int invalidPatchReplacedCount = 0;

			Dictionary<string, ICloudStorageProvider> cloudStorageProviders = new Dictionary<string, ICloudStorageProvider>();
			// Clients are built once per volume scan and reused for every stub file.
			HttpClient httpClient = new HttpClient();

			if (SSGlobals.Settings.StorageProviders != null)
			{
				foreach (Common.Structs.StorageProvider storageCredential in SSGlobals.Settings.StorageProviders)
				{
					switch (storageCredential.Provider)
					{
						case Common.Enums.CloudProvider.Azure:
							cloudStorageProviders[storageCredential.ProviderId] = new AzureBlob(storageCredential.BaseLocation, storageCredential.Credentials, null, CancellationTokenSource.Token);
							break;
						case Common.Enums.CloudProvider.S3:
							cloudStorageProviders[storageCredential.ProviderId] = new S3Blob(storageCredential.RegionEndpoint, storageCredential.BaseLocation, storageCredential.Credentials, null, CancellationTokenSource.Token);
							break;
					}
				}
			}

			foreach (FileInformation file in files)
			{
				try
				{
					string p = file.FullPath;

					// if the Uri is a directory, advance the dataPosition.  Files are only counted otherwise.
					if (file.IsDirectory)
					{
						// The Uri starts with the overall storage path. eg C:\.Global\5e\c9
						if (p.Length - globalStorageLength > 5)
						{
							// Takes the five characters after the separator. For example, for
							// C:\.Global\5e\c9 these are "5e\c9". They give 0x5e*256 + 0xc9 + 1 =
							// 24266, the bucket index.
							char[] chars = p.ToCharArray(globalStorageLength + 1, 5);
							// The middle character follows the directory separator with a length of 2 hex chars. 
							if (chars[2] == System.IO.Path.DirectorySeparatorChar)
							{
								byte digit1 = Conversion.HexToByte(chars, 0);
								byte digit2 = Conversion.HexToByte(chars, 3);
								double locationFromHex = (digit1 * 256) + digit2 + 1;
								// Advances the position by the bucket gap, so progress stays tied
								// to the bucket index and not only to the file count.
								dataPosition += (long)(locationFromHex - directoryLocation);
								directoryLocation = locationFromHex;
							}
						}
						continue;
					}
					// Checked per file, not per directory, so termination stops the scan promptly
					// and still logs what has been removed so far.
					if (Terminated)
					{
						LogInvalidIfFound(invalidFilesHeadersCount, invalidPatchCount, invalidPatchReplacedCount);
						return;
					}
					onDiskCount++;
					dataPosition++;
					// Extrapolates the total from files seen per bucket. For example, with
					// location 100 and position 150, 0.5*65536 + 100 = 32868. It is clamped below
					// so the total never drops under the current position.
					double percentPos = (dataPosition - directoryLocation) / (directoryLocation);
					total = (long)(percentPos * BUCKET_COUNT + directoryLocation);
					if (total < dataPosition)
					{
						total = dataPosition;
					}
					if (filesDeleted > 0)
					{
						message = string.Format(Properties.Resources.Processed_x_and_deleted_y, RSPath.QuantStr(onDiskCount, Properties.Resources.file), filesDeleted);
					}
					else
					{
						message = string.Format(Properties.Resources.Processed_x, RSPath.QuantStr(onDiskCount, Properties.Resources.file));
					}
					if (sleepTime > 0)
					{
						Thread.Sleep(sleepTime);
					}
					// Names containing a dot cannot be valid stored file names, so these files are
					// removed without reading them.
					if (file.Name.IndexOf('.') >= 0 && !SSGlobals.Settings.StubGlobalFilesEnabled)
					{
						LogDebug(Properties.Resources.Found_a_file_with_an_invalid_name_in_Global_Storage_x, p);
						invalidFilesHeadersCount++;
						ProcessFile(file.Name, p, 0, file.Size);
						continue;
					}

					// Stub files are handled here and always skip the on-disk header and hard-link
					// checks below. Any failure counts the stub as invalid but does not delete it.
					if (SSGlobals.Settings.StubGlobalFilesEnabled && DataFileGen3.IsStubFile(file.FullPath, out cloudFileProperties))
					{
						try
						{
							onCloudSize += cloudFileProperties.ContentLength;
							onCloudCount++;

							if (touchCloudFiles || checkCloudFilesContentLength)
							{
								if (cloudStorageProviders.TryGetValue(cloudFileProperties.ProviderId, out ICloudStorageProvider cloudStorageProvider))
								{
									// The two parent directory names are passed as the blob path
									// prefix, and the extension is dropped from the name.
									string directoryTwo = Path.GetFileName(Path.GetDirectoryName(file.FullPath));  // Azure uses these 2 directory levels for distributing files.
									string directoryOne = Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(file.FullPath)));  // Azure uses these 2 directory levels for distributing files.

									foreach (string fileUrl in cloudFileProperties.Locations)
									{
										if (touchCloudFiles)
										{
											try
											{
												cloudStorageProvider.Touch(new string[] { directoryOne, directoryTwo }, Path.GetFileNameWithoutExtension(file.Name));
											}
											catch (RequestFailedException ex)
											{
												LogWarn(ex, "Could not touch file " + file.Name + " at " + fileUrl + ": " + ex.ErrorCode);

												// A failed touch only logs the last-touch property.
												// Other exception types fall through to the outer
												// catch and end processing for this stub.
												var properties = cloudStorageProvider.GetProperties(new Uri(fileUrl));
												LogInfo("Stub file " + file.FullPath + " at " + fileUrl + ", last touch was " + properties.GetValueOrDefault("LastTouch", "Never"));
											}
										}

										if (checkCloudFilesContentLength)
										{
											try
											{
												// A HEAD request is enough to read the length. The
												// result is awaited synchronously, so each stub
												// waits for its round trip.
												using (HttpResponseMessage response = httpClient.SendAsync(new HttpRequestMessage(HttpMethod.Head, new Uri(fileUrl)), HttpCompletionOption.ResponseHeadersRead).Result)
												{
													if (!response.IsSuccessStatusCode)
													{
														throw new InvalidDataException($"Cloud file at {fileUrl} does not exist; status code: {response.StatusCode}");
													}
													var contentLength = response.Content.Headers.ContentLength;
													// The stub is rewritten only when the server reports
													// a length that differs. A missing Content-Length
													// leaves the stub unchanged.
													if (contentLength != null && contentLength != cloudFileProperties.ContentLength)
													{
														LogInfo($"Updating stub file {file.FullPath} content length from {cloudFileProperties.ContentLength} to {response.Content.Headers.ContentLength.Value}");
														cloudFileProperties.ContentLength = response.Content.Headers.ContentLength.Value;
														DataFileGen3.ReplaceFileWithStub(file.FullPath, cloudFileProperties);
													}
												}
											}
											catch (RequestFailedException ex)
											{
												LogWarn(ex, "Could not get ContentLength for file " + file.Name + " at " + fileUrl + ": " + ex.ErrorCode);
											}
										}
									}
								}
							}
						}
						catch (Exception ex)
						{
							invalidFilesHeadersCount++;
							LogException(LogLevel.Debug, $"Could not process stub file in Global Storage: {p}", ex);
						}
						continue;
					}
					if (file.Name.IndexOf('.') >= 0)
					{
						LogDebug(Properties.Resources.Found_a_file_with_an_invalid_name_in_Global_Storage_x, p);
						invalidFilesHeadersCount++;
						ProcessFile(file.Name, p, 0, file.Size);
						continue;
					}
					// Too short to hold the largest fixed header, so the file cannot be valid and
					// is removed without reading it.
					if (file.Size <= largestFixedHeaderSize)
					{
						LogDebug(Properties.Resources.Found_x_byte_file_in_Global_Storage_y, file.Size, p);
						invalidFilesHeadersCount++;
						ProcessFile(file.Name, p, 0, file.Size);
						continue;
					}

					// If the global file may contain patches, read the first bytes and determine if the file is a full file.
					uint fileLinks;

					// Headers are read only when checking is requested or the file was written
					// more than an hour after it was created. Otherwise only the link count is
					// taken.
					if (checkFileHeaders || (file.LastWriteTimeUtc - file.CreationTimeUtc).TotalHours > 1)
					{
						try
						{
							using (var s = new UncachedFileStream(p, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, FileOptions.SequentialScan, largestFixedHeaderSize, BUCKET_COUNT))
							{
								s.ReadBuffer(buffer);

								// Get the file id from the file handle before releasing the lock
								fileLinks = RSF.GetHardLinkRefCount(s);
							}

							ulong magicStub = ByteOrderConverter.ToUInt64(buffer, 0);
							// A file matching neither signature is deleted outright, whatever its
							// link count, because it is passed 0 references.
							if (magicStub != 0x4135_4446_0D0A_1A0A && magicStub != 0x4135_5346_0D0A_1A0A)
							{
								// This file does not have any of the expected magic signatures, something is wrong with it. Delete
								LogDebug(Properties.Resources.Found_invalid_file_in_Global_Storage_x, p);
								invalidFilesHeadersCount++;
								ProcessFile(file.Name, p, 0, file.Size);
								continue;
							}

							// The byte at offset 8 selects between a 66-byte and a 24-byte
							// signature. The byte right after the signature is the previous-id
							// length.
							int signatureSize = (buffer[8] >= 8) ? 66 : 24;
							// If the PreviousIdLength is set the file is a patch
							bool isPatch = (buffer[signatureSize] > 0);

							if (isPatch)
							{
								// Patch file was found in Global
								LogDebug(Properties.Resources.Found_patch_file_in_Global_Storage_x, p);
								InvalidPatchFix invalidPatchFix = ProcessFile(file.Name, p, 0, file.Size, volume, globalStorageLength, ref buffer);
								if (invalidPatchFix != InvalidPatchFix.Terminated)
								{
									invalidPatchCount++; // Terminated patch files are not counting towards these metrics, since they were never processed
								}
								if (invalidPatchFix == InvalidPatchFix.Replaced)
								{
									invalidPatchReplacedCount++;
								}
								foundPatchesInGlobal = true;
							}
							else
							{
								// Check that file is not too small
								long size = ByteOrderConverter.ToInt64(buffer, 9);
								// Size field read from offset 9. Values under 4 mean the file is
								// treated as invalid and deleted.
								if (size < 4)
								{
									LogDebug(Properties.Resources.Found_too_small_file_in_Global_Storage_x, p);
									invalidFilesHeadersCount++;
									ProcessFile(file.Name, p, 0, file.Size);
								}
								else
								{
									// File processed OK, count references from account folders
									ProcessFile(file.Name, p, (int)fileLinks - 1, file.Size);
								}
							}
						}
						catch (Exception ex)
						{
							LogException(LogLevel.Debug, Properties.Resources.Could_not_process_file_in_Global_Storage_x.FormatWith(p), ex);
							// If the header cannot be read, the file falls back to the link-count
							// rule instead of being deleted as invalid.
							fileLinks = RSF.GetHardLinkRefCount(p);
							ProcessFile(file.Name, p, (int)fileLinks - 1, file.Size);
						}
					}
					else
					{
						// Processed OK, find number of account references from account folders
						fileLinks = RSF.GetHardLinkRefCount(p);
						ProcessFile(file.Name, p, (int)fileLinks - 1, file.Size);
					}
				}
				catch (System.IO.IOException)
				{
					LogWarn(Properties.Resources.Could_not_delete_x_from_Global_Storage, file.Name);
					EncounteredErrors = true;
				}
			}
			// If invalid files were found log a message about this.
			LogInvalidIfFound(invalidFilesHeadersCount, invalidPatchCount, invalidPatchReplacedCount);
		}

		private void LogInvalidIfFound(int invalidCount, int patchCount, int patchesReplacedCount)
		{
			if (invalidCount > 0)
			{
				LogWarn(Properties.Resources.Removed_x_from_Global_Storage, RSPath.QuantStr(invalidCount, Properties.Resources.invalid_file));
			}
			if (patchCount > 0)
			{
				LogWarn(Properties.Resources.Removed_x_from_Global_Storage, RSPath.QuantStr(patchCount, Properties.Resources.patch_file));
			}
			if (patchesReplacedCount > 0)
			{
				LogInfo(Properties.Resources.Recovered_x_in_Global_Storage, RSPath.QuantStr(patchesReplacedCount, Properties.Resources.full_file));
			}
		}

		private void ProcessFile(string name, string path, int accountReferences, long size)
		{
			try
			{
				if ((accountReferences == 0) && !gatherStatsOnly)
				{
					DeleteFile(path, size);
				}
				else
				{
					AddFileStats(name, accountReferences, size);
				}
			}
			catch (Exception ex)
			{
				LogException(LogLevel.Debug, Properties.Resources.Could_not_process_file_in_Global_Storage_x.FormatWith(path), ex);
			}
		}

		private InvalidPatchFix ProcessFile(string name, string path, int accountReferences, long size, string volume, int relativePathStart, ref byte[] buffer)
		{
			// Patches still referenced by an account are left alone. Only unreferenced patches are
			// replaced or deleted.
			if ((accountReferences != 0) || gatherStatsOnly)
			{
				// file belongs to one of the accounts or just collecting statistics
				AddFileStats(name, accountReferences, size);
				return InvalidPatchFix.Untouched;
			}

			string fullFilePath = null;
			string tempFolder = string.Empty;

			// Get file path without first "Global" directory
			string localPath = path.Substring(relativePathStart);
			// The path relative to .Global is mapped to the same relative path under each
			// account's Data folder.
			string relDataPath = "Data" + localPath;

			// find out the volume Id of the corrupt patch file
			ulong corruptVolumeId = RSF.GetUniqueVolumeId(path);

			// scan all sub directories in the volume directory looking for matching files
			foreach (string directory in Directory.GetDirectories(volume))
			{
				if (Terminated) { return InvalidPatchFix.Terminated; }
				string accountDir = Formatting.GetFileNameAnyPlatform(directory);
				if (accountDir == ".Global")
				{
					continue;
				}
				string localFilePath = RSPath.CombinePath(directory, relDataPath);
				if (File.Exists(localFilePath))
				{
					// A file with the same name exists in an account folder.
					ulong accountFileVolumeId = RSF.GetUniqueVolumeId(localFilePath);
					// The same volume id means the account file is another hard link to this
					// patch. That account holds the patch, so it is queued for an integrity check
					// instead of being used as a source.
					if (corruptVolumeId == accountFileVolumeId)
					{
						// Are in the same volume - they are the same file just different hard links.
						// There is no need to process either.
						AddAccountGuidToIC(accountDir);
						LogTrace(Properties.Resources.Invalid_patch_was_found_in_account_data_folder_x, localFilePath);
						continue;
					}

					// Only the first full, non-patch copy found is kept as the replacement. Later
					// accounts are still scanned so that affected accounts can be queued.
					if (fullFilePath.IsNullOrEmpty())
					{
						using (UncachedFileStream fs = new UncachedFileStream(localFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, FileOptions.SequentialScan, largestFixedHeaderSize, BUCKET_COUNT))
						{
							fs.ReadBuffer(buffer);
						}

						byte sizeByte = buffer[8];
						int signatureSize = (sizeByte >= 8) ? 66 : 24;

						// If the PreviousIdLength is set the file is a patch
						bool isPatch = (buffer[signatureSize] > 0);

						// Save first file encountered not a patch
						if (!isPatch)
						{
							LogDebug(Properties.Resources.A_full_file_was_found_to_replace_the_invalid_patch_file_in_Global_x, path);
							fullFilePath = localFilePath;
							tempFolder = RSPath.CombinePath(directory, "Temp");
						}
					}
				}
			}

			if (AccountGuidsToIC.Count > 0)
			{
				// The account list is saved to the task file as soon as it is known, so it
				// survives a crash before queueing.
				UpdateTaskFile();
			}

			// If no full copy was found or linking fails, the patch is deleted instead.
			if (!fullFilePath.IsNullOrEmpty() && ReplaceGlobalFile(path, fullFilePath, tempFolder))
			{
				return InvalidPatchFix.Replaced;
			}

			//The file was not replaced with a full file can get here because a full file was not found or because there was a problem replacing the global file with a link to the account file
			DeleteFile(path, size);
			return InvalidPatchFix.Deleted;
		}

		private void AddAccountGuidToIC(string accountGuidToIC)
		{
			List<string> guids = AccountGuidsToIC;

			if (!guids.Contains(accountGuidToIC))
			{
				guids.Add(accountGuidToIC);
			}

			// The parameter is rewritten on every add so the stored CSV matches the in-memory
			// list.
			taskParams["AccountGuidsToIC"] = Conversion.ToCSV(guids);
		}

		private bool ReplaceGlobalFile(string path, string fullFilePath, string tempFolder)
		{
			// Full file was found using linking from the storage volume (not just the volume - the same physical drive)
			// Create a hard link to the Global file
			string tempPath = RSPath.CombinePath(tempFolder, Formatting.GetFileNameAnyPlatform(fullFilePath));

			// can't create the hardlink - shouldn't have gotten there, but some things are the way they are :)
			if (!RSF.CreateHardLink(fullFilePath, tempPath))
			{
				LogTrace(Properties.Resources.Unable_to_create_hard_link_to_local_full_file_x, fullFilePath);
				return false;
			}

			//move the full file over the patch file
			bool replaced = false;
			try
			{
				RSF.MoveFileAndReplaceTarget(tempPath, path);
				LogTrace(Properties.Resources.Replaced_the_invalid_patch_in_Global_Storage_with_the_full_file_x, fullFilePath);
				replaced = true;
			}
			catch (IOException ex)
			{
				LogException(LogLevel.Debug, Properties.Resources.Unable_to_overwrite_file_in_Global_Storage_with_a_link_to_the_full_file_ + ex.Message, ex);
				// The temporary link is removed on failure so no stray extra link remains in Temp.
				Storage.DeleteFile(tempPath, true);
			}
			return replaced;
		}

		private void DeleteFile(string path, long size)
		{
			Storage.DeleteFile(path);
			filesDeleted++;
			sizeDeleted += size;
		}

		/// <summary>
		/// The reference count weights the duplicated totals. For example, a 10 MB file with 3
		/// references adds 10 MB to onDiskSize and 30 MB to onDiskSizeDup.
		/// </summary>
		private void AddFileStats(string name, int accountReferences, long size)
		{
			onDiskCountDup += accountReferences;
			onDiskSize += size;
			onDiskSizeDup += accountReferences * size;
			AddProtectedSizeForFile(name, accountReferences);
		}


		/// <summary>
		/// Converts a base64 encoded file name into a byte array, grabs the last 8 bytes which represent a long value, and adds
		/// it to the total protected size. The total protected size will be the sum of the original file sizes given a failure
		/// of the machine prior to the SIS.
		/// </summary>
		private void AddProtectedSizeForFile(string name, int accountsReferenceCount)
		{
			// replace '-' from filenames with slashes representing a base64 string
			char[] fileNameBase64Chars = name.ToCharArray();
			for (int i = 0; i < fileNameBase64Chars.Length; i++)
			{
				if (fileNameBase64Chars[i] == '-')
				{
					fileNameBase64Chars[i] = '/';
				}
			}

			// ensure base64 string contains multiples of 4 for conversion to byte[]
			int offset = fileNameBase64Chars.Length;
			// Pads to a multiple of 4 for base64 decoding. For example, a 22-character name gets
			// "==" added to make 24 characters.
			int remainder = offset % 4;
			if (remainder > 0)
			{
				Array.Resize(ref fileNameBase64Chars, offset + (4 - remainder));
				for (int i = offset; i < fileNameBase64Chars.Length; i++)
				{
					fileNameBase64Chars[i] = '=';
				}
			}

			// read the last 8 bytes (representing the size long) of the file name byte[]
			byte[] fileNameBytes = Convert.FromBase64CharArray(fileNameBase64Chars, 0, fileNameBase64Chars.Length);
			// The name must decode to at least 8 bytes. Otherwise the read throws, and the
			// exception is caught by ProcessFile.
			long size = ByteOrderConverter.ToInt64(fileNameBytes, fileNameBytes.Length - 8);

			protectedSize += size;
			protectedSizeDup += accountsReferenceCount * size;
		}

		/// <summary>
		/// Terminated is excluded from the patch count. Replaced is also counted as a recovered
		/// full file.
		/// </summary>
		enum InvalidPatchFix
		{
			Deleted,
			Replaced,
			Terminated,
			Untouched
		}
	}
}
