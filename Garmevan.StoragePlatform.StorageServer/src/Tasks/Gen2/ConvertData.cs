/*
 * Converts an account's stored data files and backup indexes to the generation 3 format as a
 * resumable background task. Execute runs a state machine on localSettings.ConversionStage and
 * saves LocalSettings after each completed stage, so a restarted task resumes at the stage it
 * stopped in. The stages are: an optional hard-linked backup copy, purging partial backups, a
 * quick integrity check that rebuilds the data index, converting data files as patch chains into a
 * new small file container, converting and optionally verifying backup indexes, cleanup, and
 * queueing the same conversion on a mirror. The dataIndex and hashMap fields carry state between
 * stages; the index is disposed after file conversion and loaded again by later stages when they
 * need it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Events;
using Garmevan.StoragePlatform.Indexing;
using Garmevan.StoragePlatform.Indexing.Gen2.Conversion;
using Garmevan.StoragePlatform.StorageServer.Interface;
using Garmevan.StoragePlatform.StorageServer.Properties;
using Garmevan.StoragePlatform.StorageServer.SingleInstanceStorage;
using Garmevan.StoragePlatform.StorageServer.Sys.Server;
using Garmevan.StoragePlatform.StorageServer.Tasks.Gen1.Backup;
using Garmevan.StoragePlatform.StorageServer.Tasks.Gen2.DataConversion;
using Newtonsoft.Json;
using NLog;
using Renvinex.StoragePlatform.Indexing;
using Renvinex.Utilities;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.Diagnostics;
using Renvinex.Utilities.FileSystem;
using Renvinex.Utilities.GCUtils;
using Renvinex.Utilities.Strings;
using Formatting = Renvinex.Utilities.Strings.Formatting;
using static Renvinex.Utilities.Streams.ByteCounterStream;
using static Renvinex.Utilities.Storage;

namespace Garmevan.StoragePlatform.StorageServer.Tasks.Gen2
{
	/// <summary>
	/// A single-instance background task; the conversion stage persisted in LocalSettings, not
	/// in-memory state, decides where each run starts.
	/// </summary>
	public class ConvertData : BackgroundTask
	{
		/// <summary>
		/// Lowest mirror server version that CompleteConversion accepts before queueing the
		/// conversion on the mirror; it is compared with the version the mirror proxy reports.
		/// </summary>
		internal static readonly Version MinDataConversionSsVersion = new Version( 16, 6, 17, 15281 );

		/// <summary>
		/// Data index shared between stages; null when not held. DisposeDataIndex saves, disposes
		/// and clears it, so stages that run after a restart load it again.
		/// </summary>
		DataIndex dataIndex;
		/// <summary>
		/// Thumbprint map read from the data index and wrapped in a ConvertedThumbprintMapper for
		/// index conversion and verification; loaded lazily and cleared by CleanUp.
		/// </summary>
		Dictionary<Thumbprint, Thumbprint> hashMap;
		/// <summary>
		/// Scratch folder Temp/ConvertData under the account directory; created on construction and
		/// deleted in Dispose.
		/// </summary>
		string workDir;

		/// <param name="taskFile">File stream for the task</param>
		public ConvertData( FileStream taskFile ) : base( taskFile )
		{
			InitialiseConversion();
		}

		void InitialiseConversion()
		{
			this.LogContext[ "color" ] = Globals.BaseSettings.RollupColor;
			activityType = ActivityType.Gen2DataConversion;
			// With no arguments this is the baseline prohibition; stages that run a helper task
			// widen it to that one activity type and call it again with no arguments afterwards.
			ProhibitAllTasksExcept();
			workDir = Formatting.CombinePaths( AccountDir, "Temp", "ConvertData" );
			// Directory.CreateDirectory does nothing if the folder already exists, so a resumed
			// task reuses it.
			Directory.CreateDirectory( workDir );
		}

		/// <summary>
		/// Returns a string describing the task
		/// </summary>
		/// <returns>Returns the task's description</returns>
		public override string GetTaskDescription()
		{
			return "Data Conversion";
		}

		/// <summary>
		/// This task can be performed even if the conversion state is not final, but all tasks that run after the conversion need to only run if the conversion is complete
		/// </summary>
		/// <param name="conversionStage">Current state of data conversion</param>
		/// <returns>True if the task should be allowed to run despite the conversion stage of the account, false if not</returns>
		protected override bool AllowWhileConversionIsPending( ConversionStage conversionStage )
		{
			return true;
		}

		/// <summary>
		/// Configure the minimum and maximum amount of tasks
		/// </summary>
		/// <returns>Returns the max amount of concurrent tasks</returns>
		protected override int GetMaxConcurrentTasks()
		{
			// Only one instance of this task may run at a time.
			return 1;
		}

		public override void Dispose()
		{
			// A failure to delete the scratch folder is only logged, so the data index is still
			// saved and disposed.
			try
			{
				FileSystem.DeleteDirectory( workDir );
			}
			catch ( Exception e )
			{
				LogWarn( e, "Error while deleting temporary working folder: {0}", e.Message );
			}

			try
			{
				// The finally block makes sure base.Dispose runs even if saving the data index
				// throws.
				DisposeDataIndex();
			}
			finally
			{
				base.Dispose();
			}
		}

		void DisposeDataIndex()
		{
			// The field is cleared before saving, so a second call, such as Dispose after a stage
			// already released the index, returns at once.
			var dataIndex = this.dataIndex;
			if ( dataIndex == null )
				return;
			this.dataIndex = null;
			// ReleaseImmediately is the inverse of CanSaveToFile, which SetupBaseFilePatching
			// clears after it rewrites pre-patch references in memory.
			dataIndex.ReleaseImmediately = !dataIndex.CanSaveToFile;
			// The legacy hash map is saved here so that ConvertIndexes and VerifyIndexes can load
			// it again through LoadLegacyHashMap after the index is gone.
			dataIndex.SaveLegacyHashMap();
			dataIndex.SaveToFileIfDirty();
			dataIndex.Dispose();
		}

		public override void Execute()
		{
			// Both settings files are preconditions; a missing one stops the task before any stage
			// runs.
			if ( accountSettings == null )
				throw new NullReferenceException( "Settings.txt is required" );
			if ( localSettings == null )
				throw new NullReferenceException( "LocalSettings.txt is required" );

			// The backup copy is a sibling directory, for example "Acct" gets "Acct.bak".
			var newBackupCopyDir = AccountDir + ".bak";

			// For an already converted account, either a backup copy is restored (the revert path,
			// when RestoreBackupCopyIfConvertingAgain is set and the copy exists) or Generation is
			// only raised to 3 if needed.
			if ( AccountIsAlreadyGen3() )
			{
				if ( SSGlobals.Settings.RestoreBackupCopyIfConvertingAgain && Directory.Exists( newBackupCopyDir ) )
				{
					RestoreBackupCopy( newBackupCopyDir );
				}
				else
				{
					LogInfo( "This account's data is already in the latest format" );
					if ( AccountSettings.Generation < 3 )
					{
						AccountSettings.Generation = 3;
						SaveAccountSettings();
					}
				}

				isTaskDone = true;
				return;
			}

			// Accounts in Backup Operator format are refused and the task ends with errors,
			// without touching any data.
			if ( AccountSettings.BackupOperator == true )
			{
				LogError( "This account's data cannot be converted since it was backed up in Backup Operator format" );
				EncounteredErrors = true;
				isTaskDone = true;
				return;
			}

			// A missing ClientOS value becomes an empty string, which contains neither "mac" nor
			// "linux", so the conversion goes ahead.
			AccountSettings.TryGetValue( "ClientOS", out var os );
			os = os?.ToLowerInvariant() ?? string.Empty;
			if ( os.Contains( "mac" ) )
			{
				LogError( "Mac OS-X data cannot be converted" );
				EncounteredErrors = true;
				isTaskDone = true;
				return;
			}
			if ( os.Contains( "linux" ) )
			{
				LogError( "Linux data cannot be converted" );
				EncounteredErrors = true;
				isTaskDone = true;
				return;
			}

			// Without a data key the task returns with isTaskDone still false and SkipDoneMessage
			// set, so nothing is recorded as converted.
			if ( dataKey == null )
			{
				LogError( "Unable to perform data conversion without an encryption key" );
				SkipDoneMessage = true;
				return;
			}

			base.Execute();
			ThrottleConcurrentTasks();

			try
			{
				// Each pass runs one stage and advances ConversionStage in memory; the loop ends
				// when a stage marks the task done or the task is terminated.
				while ( !isTaskDone && !Terminated )
				{
					switch ( localSettings.ConversionStage )
					{
						case ConversionStage.NotConverting:
						{
							// Setup to start the conversion process
							if ( SSGlobals.Settings.MakeBackupCopyBeforeConvert )
							{
								// An existing copy stops the conversion with an exception instead
								// of writing into it.
								if ( Directory.Exists( newBackupCopyDir ) )
									throw new InvalidOperationException( "Cannot make a backup copy to " + newBackupCopyDir );
								MakeBackupCopy( newBackupCopyDir );
							}

							localSettings.ConversionStage = ConversionStage.ConversionSetup;
							break;
						}

						case ConversionStage.ConversionSetup:
						{
							PurgePartialBackups();
							// When terminated, the stage is not advanced, so a resumed task
							// repeats this stage from the start.
							if ( !Terminated )
								localSettings.ConversionStage = ConversionStage.ConversionQuickIntegrity;
							break;
						}

						case ConversionStage.ConversionQuickIntegrity:
						{
							PerformQuickIntegrityCheck( "Before data conversion" );
							if ( !Terminated )
								localSettings.ConversionStage = ConversionStage.ConvertingFiles;
							break;
						}

						case ConversionStage.ConvertingFiles:
						{
							ConvertFiles();
							if ( !Terminated )
								localSettings.ConversionStage = ConversionStage.ConvertingIndexes;
							break;
						}

						case ConversionStage.ConvertingIndexes:
						{
							ConvertIndexes();
							if ( !Terminated )
							{
								// Verification runs only if the global setting is on and the task
								// parameter VerifyConvertedBackups, default true, does not turn it
								// off.
								bool shouldVerify = SSGlobals.Settings.VerifyConvertedBackups && taskParams.GetValueOrDefault( "VerifyConvertedBackups", true );
								localSettings.ConversionStage = shouldVerify ? ConversionStage.ConvertingIndexesVerify : ConversionStage.ConvertingIndexesCleanup;
							}
							break;
						}

						case ConversionStage.ConvertingIndexesVerify:
						{
							VerifyIndexes();
							// VerifyIndexes sets isTaskDone on failure and may have reset the
							// stage to NotConverting; in that case the stage is left as
							// VerifyIndexes set it.
							if ( !Terminated && !isTaskDone )
								localSettings.ConversionStage = ConversionStage.ConvertingIndexesCleanup;
							break;
						}

						case ConversionStage.ConvertingIndexesCleanup:
						{
							// The stage advances without a Terminated check; if the task was
							// terminated, the break below skips the save, so the stored stage
							// stays ConvertingIndexesCleanup and cleanup is repeated on resume.
							CleanUp();
							localSettings.ConversionStage = ConversionStage.ConversionQuickIntegrityDone;
							break;
						}

						case ConversionStage.ConversionQuickIntegrityDone:
						{
							// Runs once cleanup is saved as done; it only involves the mirror.
							CompleteConversion();
							isTaskDone = true;
							break;
						}

						default:
							throw new ArgumentOutOfRangeException( "Unknown Conversion Stage: " + localSettings.ConversionStage, innerException: null );
					}

					// Breaking before the save keeps the stage on disk at the last one that
					// finished without termination.
					if ( Terminated )
						break;

					// Persisting after every stage is what makes the task resumable.
					SaveLocalSettings();
				}
			}
			finally
			{
				// The stage goes back to NotConverting only when the task is both terminated and
				// done, is still before cleanup, and the account is below generation 3; an
				// integrity check is then queued for the partly converted files.
				if ( Terminated
					 && isTaskDone
					 && localSettings.ConversionStage < ConversionStage.ConvertingIndexesCleanup
					 && accountSettings != null
					 && accountSettings.Generation < 3 )
				{
					localSettings.ConversionStage = ConversionStage.NotConverting;
					SaveLocalSettings();

					LogInfo( "Conversion has been canceled; Queuing Integrity Check to clean up partially converted files" );
					QueueIntegrityCheck( false, false, true, null, LogLevel.Error, "ConvertData: Conversion task was canceled" );
				}
			}
		}

		bool AccountIsAlreadyGen3()
		{
			// The account counts as converted only when the first flag is false and the second
			// true; cleanup deletes the legacy indexes so a finished conversion meets this.
			var generations = BackupInfo.CheckGenerationOfIndexes( Path.Combine( AccountDir, "Backups" ) );
			return generations.Item2 && !generations.Item1;
		}

		/// <summary>
		/// Recreates the account tree under backupCopyDir: folders are created, the small file
		/// container is copied with progress, .txt files are copied, and every other file is
		/// hard-linked.
		/// </summary>
		void MakeBackupCopy( string backupCopyDir )
		{
			SetMessageAndLog( "Making a backup copy to {0}", backupCopyDir );
			var dirCounter = 0;
			var fileCounter = 0;
			FileSystem.CreateDirectory( backupCopyDir );

			foreach ( var fi in FileSystem.GetEntries( AccountDir, ReturnDirectories.Directories, SearchOption.AllDirectories ) )
			{
				// diff is the path relative to the account directory, with its leading separator,
				// e.g. "Acct\Data\x" gives "\Data\x" and the target "Acct.bak\Data\x".
				var diff = fi.FullPath.Substring( AccountDir.Length );
				var to = backupCopyDir + diff;

				if ( fi.IsDirectory )
				{
					dirCounter++;

					FileSystem.CreateDirectory( to );
				}
				else if ( fi.Name.SameText( "SmallFiles.A5Files" ) )
				{
					message = "Copying small file container";
					StartProgress( fi.Size );

					// The callback stores the bytes copied so far in dataPosition for progress;
					// its result is true for any non-negative count.
					Storage.CopyFile( fi.FullPath, to, ( copied, bytesTotal ) => ( dataPosition = copied ) >= 0 );
					StopProgress();
				}
				else if ( fi.ExtensionIs( ".txt" ) )
				{
					// Settings text files get their own copies, since a hard link shares one
					// content with the original and these settings are saved again while
					// converting.
					Storage.CopyFile( fi.FullPath, to, false );
				}
				else
				{
					fileCounter++;

					// Create a hard link to prevent space from being used almost double the backup account's current size
					if ( !FileSystem.CreateHardLink( fi.FullPath, to ) )
						throw new Win32Exception( "Unable to create backup copy of " + diff );
				}

				// The progress message is refreshed after every entry, and its last value is what
				// gets logged at the end.
				message = $"Copied {dirCounter} directories and {fileCounter} files";
			}

			LogInfo( message );
		}

		void RestoreBackupCopy( string backupCopyDir )
		{
			LogWarn( "Reverting data conversion of {0}", AccountDir );

			var toDel = AccountDir + ".ToDelete";
			// The current account directory is moved aside first so the backup copy can take its
			// exact path.
			Directory.Move( AccountDir, toDel );

			LogInfo( "Restoring {0} to {1}", backupCopyDir, AccountDir );
			Directory.Move( backupCopyDir, AccountDir );

			// Both settings objects are reloaded, since the current ones describe the directory
			// that was just moved aside.
			localSettings = new LocalSettings( AccountDir.CombinePath( "LocalSettings.txt" ) );
			accountSettings = AccountSettings.GetOrCreate( AccountDir.CombinePath( "Settings.txt" ), AccountGuid );
			// Only the home server reports the restored generation value to the account server.
			if ( accountSettings.IsHomeServer() )
			{
				var eventMan = ssFactory.CreateEventManager();
				eventMan.QueueEvent( new AccountSettingsEventArgs
				{
					AccountGuid = AccountGuid,
					Settings = "Generation=" + accountSettings.Generation.ToInvariantString(),
					InitiatedBy = taskParams.GetValueOrDefault( "InitiatedBy", "Anonymous" )
				} );
			}

			LogInfo( "Deleting {0}", toDel );
			// The converted data is deleted only after the restore and notification have
			// succeeded.
			FileSystem.DeleteDirectory( toDel );
		}

		void PurgePartialBackups()
		{
			// Delete any pending index
			var pending = FileSystem.GetEntries( BackupDir ).Where( index => index.ExtensionIs( ".ToAdd" ) || index.ExtensionIs( ".Added" ) );
			foreach ( var fileInfo in pending )
			{
				LogInfo( "Deleting pending index {0}", fileInfo.Name );
				Storage.DeleteFile( fileInfo.FullPath, true );
			}

			var partialDir = Formatting.CombinePaths( AccountDir, "Temp", "Backups" );
			if ( !Directory.Exists( partialDir ) )
			{
				LogInfo( "There are no partial backups to purge" );
				return;
			}

			SetMessageAndLog( "Waiting for partial backups to be purged" );

			// BackupPurgePartial runs inline with PurgeSmallFiles off, and the prohibition is
			// widened to its activity type only while it runs.
			var taskParams = new Dictionary<string, string> { { "PurgeSmallFiles", "False" } };
			ProhibitAllTasksExcept( ActivityType.BackupPurgePartial );
			using ( var task = new BackupPurgePartial( AccountGuid, taskParams ) )
			{
				try
				{
					task.Execute();
				}
				finally
				{
					ProhibitAllTasksExcept();
				}

				// Termination of the inner purge is passed on, so Execute does not advance the
				// stage.
				if ( task.Terminated )
					Terminated = true;
			}
		}

		void PerformQuickIntegrityCheck( string reason )
		{
			// The integrity check runs as its own allowed activity, so this task drops its
			// exclusive flag while waiting for it.
			exclusiveTask = false;
			ProhibitAllTasksExcept( ActivityType.IntegrityCheckQuick );

			SetMessageAndLog( "Waiting for Integrity Check to complete" );

			// The old index is discarded and its files deleted, so the rebuild starts from the
			// data on disk; the rebuilt index is kept in dataIndex for ConvertFiles.
			DataIndex.DiscardIndex( AccountDir ); // Remove the pre-existing data index since integrity check will be accessing it
			Storage.DeleteFile( DataDir.CombinePath( "DataIndex.dat" ), false ); // Delete the pre-existing index regardless of whether it was loadable or not
			Storage.DeleteFile( DataDir.CombinePath( "DataIndex.dirty" ), false );
			dataIndex = RebuildDataIndex( "ConvertData: " + reason );
		}

		void ConvertFiles()
		{
			// When resuming at this stage the index from the integrity check is gone, so a valid
			// one is loaded again.
			exclusiveTask = true;
			if ( dataIndex == null )
				dataIndex = GetValidDataIndex( "ConvertData: ConvertFiles" );
			var indexEntries = dataIndex.GetAllEntries();

			// Converted small files go into a separate container file, which CleanUp later moves
			// over SmallFiles.A5Files.
			using ( var smallFileContainer = new SmallFileContainer( DataDir, FileAccess.ReadWrite, 0, "SmallFiles.A5Files.Gen3.A5Files" ) )
			{
				// Determine what data needs converting
				SetMessageAndLog( "Determining list of files that need to be converted" );
				var filterer = new FilesToConvertProvider( DataDir, this, TaskLogger );
				var filesToConvert = filterer.GetFilesToConvert( indexEntries, dataIndex.LoadLegacyHashMap( this ), smallFileContainer );

				// Entries dropped by the filter count as already converted, e.g. 1,000 index
				// entries with 400 still to convert gives 600.
				long numConverted = indexEntries.Count - filesToConvert.Count;
				if ( numConverted == 1 )
				{
					LogInfo( "Found 1 file that was previously converted" );
				}
				else if ( numConverted > 1 )
				{
					LogInfo( "Found {0:N0} files that were previously converted", numConverted );
				}

				if ( filesToConvert.Count <= 0 )
				{
					LogInfo( "There are no files that require conversion" );
					return;
				}
				LogInfo( "Found {0} that potentially need conversion", filesToConvert.Count.QuantStr( Resources.file ) );

				var driveInfo = Storage.GetDriveInfo( DataDir );
				if ( driveInfo != null )
				{
					// Get the estimated space needed by adding up size of all the files that need to be converted and adding 10% to cover the additional space needed by the larger
					// headers used by Gen3
					long fileSizes = filesToConvert.Sum( entry => entry.LocalSize );
					// For example 10 GB to convert needs 11 GB; with 9 GB free the error asks for
					// an additional 2 GB.
					long fileSizesPlus10Pct = (long) ( fileSizes * 1.1 );
					long free = driveInfo.AvailableFreeSpace;
					if ( free < fileSizesPlus10Pct )
						throw new ApplicationException( "Data conversion requires at least an additional " + ( fileSizesPlus10Pct - free ).ToSizeStringTrimmed() + " of disk space" );
				}

				try
				{
					// Block size for deltas, 32,768 bytes unless the task parameters give another.
					var deltaBlockSize = taskParams.GetValueOrDefault( "DeltaBlockSize", 32768 );

					var gSettings = SSGlobals.Settings;
					// Patching between roll-ups follows the settings (on only if not converting
					// patches as base files) unless the task parameter PatchBetweenRollUps
					// overrides it.
					if ( taskParams.GetValueOrDefault( "PatchBetweenRollUps", gSettings.ConvertPatchesBetweenRollUps && !gSettings.ConvertPatchesAsBaseFiles ) )
						SetupBaseFilePatching( deltaBlockSize );

					ConvertFiles( filesToConvert, deltaBlockSize, smallFileContainer );
				}
				finally
				{
					// The index is saved and released even if conversion fails or is cancelled;
					// later stages load it again.
					DisposeDataIndex();
				}
			}
		}

		/// <summary>
		/// Only legacy roll-up backups are considered; candidate entries are re-pointed in the
		/// in-memory index to the thumbprint of their pre-roll-up file.
		/// </summary>
		void SetupBaseFilePatching( int deltaBlockSize )
		{
			var sortedBackups = BackupInfo.GetBackups( BackupDir );
			sortedBackups.RemoveAll( backup => backup.IsGen3 || !backup.IsRollup );

			var candidates = GetBaseFilesToPatch( sortedBackups, deltaBlockSize );
			if ( candidates.Count <= 0 )
				return;

			// Cleared before any reference changes, which makes DisposeDataIndex set
			// ReleaseImmediately for this index.
			dataIndex.CanSaveToFile = false;
			foreach ( var candidate in candidates )
			{
				var patchEntry = candidate.Key;
				// Entries that are already patches keep their existing reference.
				if ( patchEntry.IsPatch )
					continue;
				try
				{
					dataIndex.ChangePrePatchReference( patchEntry, candidate.Value );
				}
				catch ( Garmevan.StoragePlatform.StorageServer.Exceptions.PatchChainLoopException )
				{
					// If it would have created a loop, then leave the file as a full file
					base.LogDebug( "Unable to patch rolled-up file as it would cause a patch loop: {0} -> {1}", candidate.Key, candidate.Value );
				}
			}
		}

		/// <summary>
		/// Diffs backups against the first backup in the list and maps each eligible new file's
		/// entry to the thumbprint of the file it replaced; fewer than two backups gives an empty
		/// map.
		/// </summary>
		Dictionary<InstanceEntry, Thumbprint> GetBaseFilesToPatch( List<BackupInfo> backups, int deltaBlockSize )
		{
			var candidates = new Dictionary<InstanceEntry, Thumbprint>( InstanceEntry.Comparer );

			if ( backups.Count < 2 )
				return candidates;

			var prevBackup = backups[ 0 ];
			// The first backup is only the comparison base; every remaining backup is diffed
			// against it.
			backups.RemoveAt( 0 );

			// Diff the remaining rolled-up backups
			SetMessageAndLog( "Scanning rolled-up indexes to find candidates for patching" );
			StartClientIndexProgress( backups );
			// Files below the larger of the small file threshold and the delta block size are
			// skipped, e.g. a threshold of 4,096 with 32,768-byte blocks skips files under 32,768
			// bytes.
			var smallFileThreshold = Math.Max( SmallFileThreshold, deltaBlockSize );
			while ( backups.Count > 0 )
			{
				var curBackup = backups[ 0 ];

				void processFiles( IEnumerable<IndexDiff.FilePair> files )
				{
					foreach ( var filePair in files )
					{
						var newFile = filePair.NewFile;
						var preRollupFile = filePair.OldFile;
						// Pairs with no old file or with identical files are not candidates.
						if ( preRollupFile.IsEmpty || newFile == preRollupFile )
							continue; // We only look at new files

						if ( newFile.Size < smallFileThreshold )
						{
							this.LogTrace( "Not patching small file: {0}", newFile );
							continue; // No files that can go into SmallFileContainer/SingleInstanceContainer
						}

						var entry = dataIndex.GetEntry( newFile );
						if ( entry == null )
						{
							this.LogTrace( "Not patching missing file: {0}", newFile );
							continue;
						}
						if ( entry.IsPatch )
						{
							this.LogTrace( "Not patching file that is already a patch: {0}", entry );
							continue;
						}

						var patchTargetEntry = dataIndex.GetEntry( preRollupFile );
						if ( patchTargetEntry == null )
						{
							this.LogTrace( "Not patching against missing file: {0}", preRollupFile );
							continue; // The pre-rollup file should exist in the index
						}

						this.LogTrace( "Will patch rolled-up file {0} -> {1}", entry, patchTargetEntry );

						// A later backup that yields the same entry replaces the earlier target.
						candidates[ entry ] = patchTargetEntry.Thumbprint;
					}
				}

				processFiles( IndexDiff.GetDifference( curBackup, prevBackup, dataKey, ClientIndexProgress ) );

				backups.RemoveAt( 0 );
			}
			StopProgress();

			LogInfo( "Found {0} to patch", candidates.Count.QuantStr( "rolled-up file" ) );
			return candidates;
		}

		void ConvertFiles( List<InstanceEntry> indexEntries, int deltaBlockSize, SmallFileContainer smallFileContainer )
		{
			// Sort to make the disk access as optimal as possible
			SetMessageAndLog( Resources.Sorting_files_for_optimal_disk_access );
			// Small files sort before all other files; within each group entries are ordered by
			// VolumeId.
			indexEntries.Sort( ( e1, e2 ) =>
			{
				if ( !e1.IsSmallFile )
				{
					return e2.IsSmallFile ? 1 : e1.VolumeId.CompareTo( e2.VolumeId );
				}
				return e2.IsSmallFile ? e1.VolumeId.CompareTo( e2.VolumeId ) : -1;
			} );

			// Build the patch chains to convert
			SetMessageAndLog( Resources.Building_patch_chains );
			var sw = Stopwatch.StartNew();
			// The patch filter groups the entries into chains, one list item per chain to convert.
			var filteredConversionTargetsEnumerable = new PatchFileFilterer( dataIndex ).FilterOutPatches( indexEntries );
			sw.Stop();
			if ( Terminated )
				return;

			var numPatchChains = filteredConversionTargetsEnumerable.Count;
			var what = numPatchChains.QuantStr( Resources.patch_chain );
			LogInfo( Resources.Built_x_in_y, what, sw.Elapsed.TimePeriod() );

			// Number patch chains for progress reporting
			message = "Calculating progress range";
			StartProgress( numPatchChains, true );

			long totalBytes = 0;
			// Progress is sized in bytes: each chain head plus every pre-patch entry found by
			// walking back, e.g. a 5 MB head over 20 MB and 3 MB entries adds 28 MB.
			foreach ( var entry in filteredConversionTargetsEnumerable )
			{
				dataPosition++;
				totalBytes += entry.Thumbprint.Size;
				var preThumb = entry.PrePatchThumbprint;
				InstanceEntry trav;
				// The walk stops at the first pre-patch thumbprint that has no index entry.
				while ( ( trav = dataIndex.GetEntry( preThumb ) ) != null )
				{
					totalBytes += trav.Thumbprint.Size;
					preThumb = trav.PrePatchThumbprint;
				}
			}

			StopProgress();

			// Convert all found patch chains
			var converter = new ChainConverter(
					dataIndex,
					GlobalDataDir,
					dataKey,
					workDir,
					DataDir,
					CancellationTokenSource,
					TaskLogger,
					UpdateProgressUsingDeltas,
					taskParams,
					deltaBlockSize );
			var patchChains = filteredConversionTargetsEnumerable;

			var msg = "Converting " + what;
			SetMessageAndLog( msg );
			var totalLeft = patchChains.Count;
			sw.Restart();
			StartProgress( totalBytes );
			for ( int i = 0; i < patchChains.Count; i++ )
			{
				try
				{
					converter.ConvertChain( patchChains[ i ], smallFileContainer, true );
				}
				catch ( NotSupportedException e )
				{
					LogWarn( e, "Error while trying to convert a file into the small file container; retrying externally ({0})", e.Message );
					converter.ConvertChain( patchChains[ i ], smallFileContainer, false );
				}
				// Clearing the slot lets converted chains be collected while the loop goes on.
				patchChains[ i ] = null; // Free the memory that was holding the patch chain in the enumerable
				totalLeft--;

				// The remaining-count message is refreshed at most every 500 ms.
				if ( sw.ElapsedMilliseconds >= 500 )
				{
					message = msg + "; " + totalLeft.ToString( "N0" ) + Resources.remaining;
					sw.Restart();
				}

				// Cancelling stops after the chain in progress; the Terminated check in Execute
				// then keeps this stage for the next run.
				if ( Terminated )
					break;
			}
			LogInfo( "{0} ({1}) converted in {2}", what, dataPosition.ToSizeString(), GetProgressTimeAndSpeed() );

			StopProgress();
		}

		void ConvertIndexes()
		{
			exclusiveTask = true;
			SetMessageAndLog( "Converting Indexes" );

			try
			{
				// After a restart the hash map is loaded from a freshly validated index, which is
				// then released again.
				if ( hashMap == null )
				{
					dataIndex = GetValidDataIndex( "ConvertData: ConvertIndexes" );
					hashMap = dataIndex.LoadLegacyHashMap( null );
					DisposeDataIndex();
				}

				var backupDir = AccountDir.CombinePath( "Backups" );
				var backups = BackupInfo.GetBackups( backupDir );
				var gen3Backups = backups.Where( backup => backup.IsGen3 ).ToList();

				// Determine which indexes need converting
				if ( gen3Backups.Count > 0 )
				{
					LogInfo( "{0} of {1} Backup {2} already been converted", gen3Backups.Count, backups.Count - gen3Backups.Count, gen3Backups.Count == 1 ? "Index has" : "Indexes have" );
					// Legacy indexes that are already converted, or that share a date with a
					// generation 3 index, are dropped, so a resumed run converts only the rest.
					backups.RemoveAll( backup => backup.IsGen3 || gen3Backups.Exists( gen3Backup => gen3Backup.Date.Equals( backup.Date ) ) );
				}

				StartClientIndexProgress( backups );

				// Convert and count how many indexes are done
				var sw = Stopwatch.StartNew();

				int converted = 0;

				// A 1 MB pooled buffer is shared by all index conversions and returned in the
				// finally block.
				var indexBuffer = BufferManager.TakeBuffer( 1024 * 1024 );
				try
				{
					if ( this.verifiedUserKey == null )
					{
						// The user key comes from the data key cache, looked up by the hex SHA-1
						// of the account GUID and hashed with SHA-256; if not found it stays null.
						if ( SSGlobals.DataKeyCache.TryGetValue( accountGuid.ToSHA1Hash().ToHex(), out var userToken ) )
							this.verifiedUserKey = this.verifiedUserKey ?? userToken?.ToSHA256Hash();
					}
					var indexConverter = new IndexConverter(
							backupDir,
							accountGuid,
							accountSettings,
							ClientIndexProgress,
							new ConvertedThumbprintMapper( hashMap ),
							indexBuffer );

					foreach ( var index in backups )
					{
						LogDebug("Converting Backup Index {0} of {1}: {2}", converted + 1, backups.Count, index.FullPath);
                        indexConverter.ConvertIndex( index, verifiedUserKey, dataKey );
						converted++;
					}
				}
				finally
				{
					BufferManager.ReturnBuffer( indexBuffer );
					sw.Stop();

					if ( converted > 0 )
					{
						var what = string.Format( "{0} {1}", converted, converted == 1 ? "Backup Index" : "Backup Indexes" );
						LogInfo( "Converted {0} in {1}", what, sw.Elapsed.TimePeriod() );
					}
				}
			}
			catch ( OperationCanceledException )
			{
				Terminated = true;
			}
		}

		void VerifyIndexes()
		{
			SetMessageAndLog( "Verifying Indexes" );

			try
			{
				var backupDir = AccountDir.CombinePath( "Backups" );
				var backups = BackupInfo.GetBackups( backupDir );
				var gen3Backups = backups.Where( backup => backup.IsGen3 ).ToList();

				if ( gen3Backups.Count > 0 )
				{
					// This should not happen since we're right in the middle of converting all the indexes, but it's better to be safe
					backups.RemoveAll( backup => backup.IsGen3 );
					// After dropping generation 3 entries, the number of legacy indexes must equal
					// the number of converted ones; e.g. 12 legacy with 11 converted fails.
					if ( backups.Count != gen3Backups.Count )
					{
						LogError( $"Expected {backups.Count.QuantStr( "converted backup index", "es" )} but found only {gen3Backups.Count}" );
						EncounteredErrors = true;
						isTaskDone = true;
						return;
					}
				}
				else if ( backups.Count > 0 )
				{
					LogError( "Expected " + backups.Count.QuantStr( "converted backup index", "es" ) + " but found none" );
					EncounteredErrors = true;
					isTaskDone = true;
					return;
				}

				if ( hashMap == null )
				{
					dataIndex = GetValidDataIndex( "ConvertData: ConvertIndexes" );
					hashMap = dataIndex.LoadLegacyHashMap( null );
					DisposeDataIndex();
				}

				StartClientIndexProgress( backups );

				// Verify and count how many indexes are done
				var sw = Stopwatch.StartNew();

				int verified = 0;

				var indexBuffer = BufferManager.TakeBuffer( 1024 * 1024 );
				try
				{
					if ( this.verifiedUserKey == null )
					{
						if ( SSGlobals.DataKeyCache.TryGetValue( accountGuid.ToSHA1Hash().ToHex(), out var userToken ) )
							this.verifiedUserKey = this.verifiedUserKey ?? userToken?.ToSHA256Hash();
					}
					var indexConverter = new IndexConverter(
							backupDir,
							accountGuid,
							accountSettings,
							ClientIndexProgress,
							new ConvertedThumbprintMapper( hashMap ),
							indexBuffer );

					foreach ( var index in backups )
					{
						LogDebug("Verifying Backup Index {0} of {1}: {2}", verified + 1, backups.Count, index.FullPath);
                        indexConverter.VerifyIndex( index, verifiedUserKey, dataKey, CancellationTokenSource.Token );
						verified++;
					}
				}
				catch ( Exception e )
				{
					// Cancellation is rethrown to the outer handler, which only sets Terminated;
					// every other failure ends the conversion.
					if ( e is OperationCanceledException )
						throw;

					LogException( LogLevel.Error, "Failed to verify converted Backup indexes. " + e.Message, e );
					// On a verification failure the backup copy is deleted, if that setting is on
					// and the copy exists.
					if ( SSGlobals.Settings.MakeBackupCopyBeforeConvert )
					{
						var newBackupCopyDir = AccountDir + ".bak";
						if ( FileSystem.DirectoryExists( newBackupCopyDir ) )
						{
							LogDebug( "Deleting the backup copy {0}", newBackupCopyDir );
							FileSystem.DeleteDirectory( newBackupCopyDir );
						}
					}

					// The stage goes back to NotConverting and an integrity check is queued for
					// the partly converted files.
					localSettings.ConversionStage = ConversionStage.NotConverting;
					SaveLocalSettings();

					LogInfo( "Conversion has failed; Queuing Integrity Check to clean up partially converted files" );
					QueueIntegrityCheck( false, false, true, null, LogLevel.Error, "ConvertData: Conversion failed" );

					EncounteredErrors = true;
					isTaskDone = true;
				}
				finally
				{
					BufferManager.ReturnBuffer( indexBuffer );
					sw.Stop();

					if ( verified > 0 )
					{
						var what = string.Format( "{0} {1}", verified, verified == 1 ? "Backup Index" : "Backup Indexes" );
						LogInfo( "Verified {0} in {1}", what, sw.Elapsed.TimePeriod() );
					}
				}
			}
			catch ( OperationCanceledException )
			{
				Terminated = true;
			}
		}

		void CleanUp()
		{
			if ( accountSettings == null )
				return;

			// Remove the partial small file container
			try
			{
				// The generation 3 container replaces the original SmallFiles.A5Files.
				FileSystem.MoveFileAndReplaceTarget( DataDir.CombinePath( "SmallFiles.A5Files.Gen3.A5Files" ), DataDir.CombinePath( "SmallFiles.A5Files" ), true );
			}
			catch ( FileNotFoundException )
			{
				// If conversion is canceled during the clean up stage then the intermediate small file container will not exist when the conversion is resumed
				LogInfo( "Intermediate small file container not found (conversion was resumed during clean-up stage)" );
			}

			// If this is a home server then wait until the account server has acknowledged the generation 3 update before continuing (if we're not canceling)
			if ( accountSettings != null && accountSettings.IsHomeServer() )
			{
				var eventMan = ssFactory.CreateEventManager();
				// The queued event's id is a file path; its file disappearing is taken as the
				// account server's acknowledgment.
				var eventId = eventMan.QueueEvent( new AccountSettingsEventArgs
				{
					AccountGuid = AccountGuid,
					Settings = "Generation=3",
					InitiatedBy = taskParams.GetValueOrDefault( "InitiatedBy", taskParams.GetValueOrDefault( "InitiatedBy", "Anonymous" ) )
				} );
				LogInfo( "Event was queued to notify AccountServer of the conversion; waiting for AccountServer to acknowledge" );

				message = "Waiting for AccountServer to acknowledge the conversion";
				var ct = CancellationTokenSource.Token;
				while ( File.Exists( eventId ) )
				{
					// WaitOne returns true only when cancellation is signalled; if the task is
					// already done and the event file is gone the cancel is ignored, otherwise the
					// event is deleted (when done) and the cancellation is thrown.
					if ( ct.WaitHandle.WaitOne( 200 ) )
					{
						if ( isTaskDone )
						{
							if ( !File.Exists( eventId ) )
							{
								LogWarn( "Conversion cannot be cancelled since the AccountServer has already acknowledged the conversion" );
								break;
							}

							Storage.DeleteFile( eventId, false );
							LogWarn( "Conversion was cancelled; deleted event" );
						}

						ct.ThrowIfCancellationRequested();
					}
				}

				LogInfo( "Conversion was acknowledged by the AccountServer" );
			}

			// Generation 3 is written only after any acknowledgment wait, so a cancelled wait
			// leaves the account at its old generation.
			AccountSettings.Generation = 3;
			SaveAccountSettings();

			// The legacy indexes have been converted (and verified); a converted account holds only its Gen3 backups (AccountIsAlreadyGen3)
			foreach ( var legacyIndex in BackupInfo.GetBackups( BackupDir ).Where( backup => !backup.IsGen3 ) )
			{
				Storage.DeleteFile( legacyIndex.FullPath );
				Storage.DeleteFile( Path.ChangeExtension( legacyIndex.FullPath, ".filter" ), true );
			}

			hashMap = null;

			// Determine how much space was saved
			var localSettingsPath = AccountDir.CombinePath( "LocalSettings.txt" );
			localSettings = new LocalSettings( localSettingsPath );
			// Sizes are read from LocalSettings before and after a new integrity check, e.g. 100
			// GB before and 80 GB after logs 20 GB (20%).
			var before = localSettings.OnDiskSize + localSettings.IndexSize;

			PerformQuickIntegrityCheck( "Conversion cleanup" );

			localSettings = new LocalSettings( localSettingsPath );
			var after = localSettings.OnDiskSize + localSettings.IndexSize;

			var saved = before - after;
			if ( saved > 0 && before > 0 )
				LogInfo( "Conversion reduced the account's disk usage by {0} ({1:P})", saved.ToSizeString(), (double) saved / before );

			// Queue packing task for the account to run small file container packing immediately afterwards
			// do it ourself now since it's rare that it will get a chance to run soon after conversion otherwise
			SetMessageAndLog( "Waiting for small file container packing to complete" );
			ProhibitAllTasksExcept( ActivityType.PackSmallFiles );
			var tParams = new Dictionary<string, string> { { "IgnorePreAllocCheck", "true" } };
			// A console-started conversion packs small files inline; otherwise a queued task is
			// polled every 500 ms until it leaves Waiting or InProgress.
			if ( taskParams.GetValueOrDefault( "InitiatedBy", string.Empty ) == "ConsoleConversion" )
			{
				using ( var task = new ManageSmallFiles( AccountGuid, tParams ) )
					task.Execute();
			}
			else
			{
				var taskMan = ssFactory.CreateTaskManager<ISSTaskManager>();
				// Queuing the task, if it's already done / queued it will return the existing taskId, we don't need to worry about multiple small file tasks
				if ( SmallFileTaskId == Guid.Empty )
					SmallFileTaskId = taskMan.QueueTask( StorageServerTasks.SmallFileContainerRebuild, AccountGuid, tParams );

				var ct = CancellationTokenSource.Token;
				var task = taskMan.GetTask<StorageServerTasks>( SmallFileTaskId );
				while ( task != null && ( task.Status == TaskStatus.Waiting || task.Status == TaskStatus.InProgress ) )
				{
					// Cancelling stops the wait only; the packing task keeps running.
					if ( ct.WaitHandle.WaitOne( 500 ) ) // user canceled, leave the task in progress, and let it finish.
						break;
					task = taskMan.GetTask<StorageServerTasks>( SmallFileTaskId );
				}
			}
			ProhibitAllTasksExcept();
		}

		private void CompleteConversion()
		{
			// If mirroring is enabled then instruct the mirror to perform data conversion
			if ( !SSGlobals.Settings.MirroringEnabled )
				return;

			// Check that the mirror is valid
			try
			{
				using ( var storageServerProxy = SSGlobals.GetMirrorProxy<IStorageServerService>( true ) )
				{
					// No mirror proxy means no mirror to convert, so nothing is queued.
					if (storageServerProxy == null)
						return;

					// serverVersion is read only for the error message; the check itself uses
					// GetServerVersion.
					var serverVersion = Conversion.ToNameValueList( storageServerProxy.GetSupportedVersions() ) [ "ServerVersion" ];
					if ( storageServerProxy.GetServerVersion() < MinDataConversionSsVersion )
					{
						Logger.Error( $"Cannot queue ConvertData task on Mirror Server version: {serverVersion}. A minimum version of {MinDataConversionSsVersion} is required" );
						return;
					}
				}
			}
			catch ( Exception ex )
			{
				// Failing to reach the mirror is logged, and the conversion still counts as
				// complete locally.
				Logger.Error( ex, "Unable to get the version for Mirror Server (" + SSGlobals.Settings.MirrorIPAndPort + ")" );
				return;
			}

			// Mirror is valid, queue a task on the mirror to perform the conversion
			var taskParams = new Dictionary<string, string>( 2, StringComparer.OrdinalIgnoreCase )
			{
				{ "AccountGuid", AccountGuid },
				{ "InitiatedBy", this.taskParams.GetValueOrDefault( "InitiatedBy", "Anonymous" ) }
			};
			var taskMan = ssFactory.CreateTaskManager<ISSTaskManager>();
			taskMan.QueueTaskOnRemoteServer( StorageServerTasks.Gen2DataConversion, SSGlobals.Settings.MirrorIPAndPort, taskParams );
		}

	}

}
