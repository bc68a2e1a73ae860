/*
 * Imports pending client index files (ending ".index.ToAdd") found anywhere under an account's
 * Backups folder into the account's data index, adding a reference for each logical file entry
 * they list. Execute exits quietly when the data index, the Backups folder, the data key or any
 * pending file is missing. Otherwise it logs into the account through the activity manager and
 * opens the data index once. It then reads each file inside a critical section on that index and
 * renames the file to ".Added" once its entries are in. Progress is stopped, the account logged
 * out and the mirror manager notified whether or not the import succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Garmevan.StoragePlatform.Common.Exceptions;
using Garmevan.StoragePlatform.Indexing;
using Index = Garmevan.StoragePlatform.Indexing.Index;
using Garmevan.StoragePlatform.Indexing.Gen3;
using Garmevan.StoragePlatform.StorageServer.Exceptions;
using Garmevan.StoragePlatform.StorageServer.SingleInstanceStorage;

using Renvinex.Utilities;
using Renvinex.Utilities.FileSystem;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.StorageServer.Tasks.Mirror
{
	public class ImportIndexFiles : BackgroundTask
	{
		public ImportIndexFiles(FileStream taskFile) : base(taskFile)
		{
			activityType = Common.Enums.ActivityType.Mirror;
			LogContext["color"] = Common.Globals.BaseSettings.MirrorColor;
			// Other mirror activity, stores, deletes and a second import are not allowed to run
			// alongside this task; the other constructor sets the same list.
			ProhibitedConcurrentTasks.Add(Common.Enums.ActivityType.MirrorSend);
			ProhibitedConcurrentTasks.Add(Common.Enums.ActivityType.MirrorReceive);
			ProhibitedConcurrentTasks.Add(Common.Enums.ActivityType.MirrorReceiveFlavour);
			ProhibitedConcurrentTasks.Add(Common.Enums.ActivityType.Store);
			ProhibitedConcurrentTasks.Add(Common.Enums.ActivityType.Delete);
			ProhibitedConcurrentTasks.Add(Common.Enums.ActivityType.ImportIndexFiles);
		}

		public ImportIndexFiles(string accountGuid)
		{
			activityType = Garmevan.StoragePlatform.Common.Enums.ActivityType.Mirror;
			this.accountGuid = accountGuid;
			LogContext["color"] = Garmevan.StoragePlatform.Common.Globals.BaseSettings.MirrorColor;
			ProhibitedConcurrentTasks.Add(Garmevan.StoragePlatform.Common.Enums.ActivityType.MirrorSend);
			ProhibitedConcurrentTasks.Add(Garmevan.StoragePlatform.Common.Enums.ActivityType.MirrorReceive);
			ProhibitedConcurrentTasks.Add(Garmevan.StoragePlatform.Common.Enums.ActivityType.MirrorReceiveFlavour);
			ProhibitedConcurrentTasks.Add(Garmevan.StoragePlatform.Common.Enums.ActivityType.Store);
			ProhibitedConcurrentTasks.Add(Garmevan.StoragePlatform.Common.Enums.ActivityType.Delete);
			ProhibitedConcurrentTasks.Add(Garmevan.StoragePlatform.Common.Enums.ActivityType.ImportIndexFiles);
		}

		protected override string LoggerName { get { return "MirrorReceive"; } }

		public override void Execute()
		{
			LogDebug("{0} started", "ImportIndexFiles");

			var account = AccountDir;

			// With no data index or no Backups folder there is nothing to import into or from, so
			// the task ends without a done message.
			if (!Storage.FileSystem.FileExists(Formatting.CombinePaths(account, "Data", "DataIndex.dat")) ||
			    !Storage.FileSystem.DirectoryExists(Formatting.CombinePath(account, "Backups")))
			{
				SkipDoneMessage = isTaskDone = true;
				return;
			}

			if (dataKey == null)
			{
				LogInfo("Cannot import index files without the DataKey, removing task from the queue");
				SkipDoneMessage = isTaskDone = true;
				return;
			}

			// The search is recursive and returns files only, so pending files in any backup
			// subfolder are found.
			FileInformation[] toAddIndexes = Storage.FileSystem.GetEntries(Formatting.CombinePath(account, "Backups"), Renvinex.Utilities.FileSystem.ReturnDirectories.No, SearchOption.AllDirectories).Where(f => f.ExtensionIs(".index.ToAdd")).ToArray();
			if (toAddIndexes.Length == 0)
			{
				SkipDoneMessage = isTaskDone = true;
				return;
			}

			message = Properties.Resources.Importing_index_files;

			// Login happens before the try, so a failed login throws without running the logout in
			// the finally below.
			if (!activityManager.AccountLogin(activityType, this))
				throw new AccountLockedException(Formatting.FormatWith(Properties.Resources.Account_x_is_locked_busy_with_y, AccountGuid, ActivityTypesToString(activityManager.GetAccountActivity(AccountGuid))));

			try
			{
				var generation = AccountSettings.Generation;
				long totalSize = toAddIndexes.Sum(f => f.Size);
				StartProgress(totalSize);

				using (var ds = DataIndex.GetIndex(account, dataKey))
				{
					foreach (var toAddIndexFi in toAddIndexes)
					{
						string toAddIndexPath = toAddIndexFi.FullPath;
						if (!Formatting.IsNullOrEmpty(toAddIndexPath))
						{
							string indexParent = toAddIndexFi.ParentFolder;
							string[] namePart;
							// For "abc.index.ToAdd", namePart[0] is "abc"; a sibling such as
							// "abc.index" or "abc.<id>.index.Added" marks it as imported, so the
							// pending file is deleted instead.
							if ((namePart = toAddIndexFi.Name.Split('.')).Length != 0 && Storage.FileSystem.GetEntries(indexParent, Renvinex.Utilities.FileSystem.ReturnDirectories.No, SearchOption.TopDirectoryOnly).Where(file => file.Name.StartsWith(namePart[0]) && (file.ExtensionIs(".Added") || file.ExtensionIs(".index"))).Any())
							{
								LogWarn("Index file {0} has already been imported", toAddIndexPath);
								Storage.DeleteFile(toAddIndexPath, true);
								continue;
							}

							try
							{
								BackupInfo backupInfo;
								Func<IEnumerable<IndexMetaEntry>> getIndexContents;
								// Below generation 3 the index file is read directly with the data
								// key; from generation 3 it is read through the layout file of the
								// backup folder that holds it.
								if (generation < 3)
								{
									backupInfo = new BackupInfo(toAddIndexPath);
									getIndexContents = () => Index.GetEntriesFromClientIndex(toAddIndexPath, dataKey, true, false, false, false, onProgress: ClientIndexProgress);
								}
								else
								{
									backupInfo = new BackupInfo(indexParent);

									// Without its layout a generation 3 backup cannot be read, so
									// the whole backup directory is deleted and the next file is
									// taken.
									if (!File.Exists(backupInfo.LayoutPath))
									{
										LogError("Backup layout file is missing for backup {0}, removing backup from account.", backupInfo.LayoutPath);
										Storage.FileSystem.DeleteDirectory(backupInfo.FullPath);
										continue;
									}

									var layout = new BackupLayout(backupInfo.LayoutPath, new[] { dataKey });
									getIndexContents = () => Index.GetEntriesFromClientIndex(toAddIndexPath, layout, true, false, false, false, onProgress: ClientIndexProgress);
								}

								LogDebug(Properties.Resources.Importing_client_index_x, backupInfo);

								List<LogicalFileEntry> patches = new List<LogicalFileEntry>();
								IEnumerable<IndexMetaEntry> toAddIndexContents = getIndexContents();
								int countAdded = 0;
								ds.EnterCriticalSection(false);
								try
								{
									Guid? backupSet = null;
									// The Select runs lazily during this loop, recording the id of
									// the first backup set met while entries are read.
									foreach (var entry in toAddIndexContents.Select(mdxEntry =>
										{
											if (!backupSet.HasValue && mdxEntry.AllBackupSets?.Length > 0)
												backupSet = mdxEntry.AllBackupSets[0].Id;
											return mdxEntry.Entry;
										}).OfType<LogicalFileEntry>())
									{
										try
										{
											// Entries in these states only gain a reference when
											// matching data already exists; other states go
											// through AddReference.
											if (entry.State == IndexEntryState.Deleted ||
											    entry.State == IndexEntryState.Excluded ||
											    entry.State == IndexEntryState.Patched ||
											    entry.State == IndexEntryState.Obsolete)
											{
												ds.AddReferenceIfExists(entry);
											}
											else
											{
												ds.AddReference(entry);
											}

											++countAdded;
										}
										catch (PrePatchFileMissingException)
										{
											// A patch whose base file is missing is held back and
											// added after the loop as a full-file clone.
											patches.Add(entry);
										}
									}

									foreach (var patch in patches)
									{
										LogTrace("Adding patch as full file: {0}", patch);
										ds.AddReference(patch.CloneTo<FullFileEntry>());
										++countAdded;
									}

									LogDebug("Imported {0} files", countAdded);
									// "abc.index.ToAdd" becomes "abc.index.Added"; below
									// generation 3, with a backup set id found, it becomes
									// "abc.<id>.index.Added" instead.
									string toAddedIndexPath = Path.ChangeExtension(toAddIndexPath, ".Added");
									if (generation < 3 && backupSet.HasValue)
									{
										toAddedIndexPath = Path.Combine(indexParent, namePart[0] + "." + backupSet + ".index.Added");
									}
									Storage.MoveFile(toAddIndexPath, toAddedIndexPath);
								}
								finally
								{
									// True is passed only when at least one reference was added
									// and the index reports itself dirty.
									ds.LeaveCriticalSection(countAdded > 0 && ds.IsDirty);
								}
							}
							catch (Exception x)
							{
								// Wrapping with the path aborts the remaining files, as the
								// exception leaves the loop.
								throw new Exception("Unable to import index file " + toAddIndexPath, x);
							}
						}
					}
				}
			}
			finally
			{
				StopProgress();
				activityManager.AccountLogout(this);
				ssFactory.CreateMirrorManager().MirrorTaskCompleted(accountGuid, TaskID);
			}

			SkipDoneMessage = isTaskDone = true;
		}

		/// <summary>
		/// Completion is also reported here, which covers early exits and failed logins that never
		/// reach the finally in Execute.
		/// </summary>
		public override void Dispose()
		{
			ssFactory.CreateMirrorManager().MirrorTaskCompleted(accountGuid, TaskID);
			base.Dispose();
		}
	}
}
