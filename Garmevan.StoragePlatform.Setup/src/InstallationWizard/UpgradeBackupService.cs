/*
 * Keeps user-modified installation files across an upgrade. BackupModifiedFiles copies them from
 * the install folder into the backup folder under the same relative paths, and
 * RestoreModifiedFiles copies them back afterwards. A file counts as modified when its last write
 * time differs from its creation time. Files with the always-upgrade suffixes are not backed up,
 * so the new versions win. Call the two methods in that order on the same instance, because the
 * backup records whether the StorageServer subfolder existed and the restore relies on that flag.
 */
using System;
using System.IO;
using System.Linq;
using NLog;
using Renvinex.Utilities.FileSystem;
using static Renvinex.Utilities.Storage;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.Setup.InstallationWizard
{
	/// <summary>
	/// Backs up and restores modified installation files
	/// </summary>
	public class UpgradeBackupService : IUpgradeBackupService
	{
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		private readonly IPathManager paths;
		private readonly string backupFolder;

		/// <summary>
		/// These files are always upgraded when they are different in the already installed version and the version that is to be installed
		/// </summary>
		private readonly string[] alwaysUpgradeSuffixes = { ".dll", ".exe", ".exe.config", "profileableoptions.xml" };

		/// <summary>
		/// Set by BackupModifiedFiles. If restore runs without a backup first, it stays false, and
		/// restore then treats an existing StorageServer folder as new.
		/// </summary>
		private bool storageServerFolderBackedUp;

		public UpgradeBackupService(IPathManager paths, string backupFolder)
		{
			this.paths = paths;
			this.backupFolder = backupFolder;
		}

		/// <summary>
		/// Backs up modified files so they can be restored after the upgrade
		/// </summary>
		public void BackupModifiedFiles()
		{
			FileSystem.CreateDirectory(backupFolder);
			storageServerFolderBackedUp = paths.StorageServerInstallFolderExists;

			var entries = FileSystem.GetEntries(paths.InstallFolder, default(ReturnDirectories), SearchOption.AllDirectories, null);

			foreach (var entry in entries)
			{
				if (
					!alwaysUpgradeSuffixes.Any(
						delegate(string f) { return entry.Name.EndsWith(f, StringComparison.InvariantCultureIgnoreCase); }))
				{
					if (entry.LastWriteTimeUtc != entry.CreationTimeUtc)
					{
						try
						{
							// Relative path of the entry. For example, install folder C:\App and
							// entry C:\App\conf\a.xml give conf\a.xml, which is then placed under
							// the backup folder.
							var dirName = entry.FullPath.Substring(paths.InstallFolder.Length)
								.Trim(Path.DirectorySeparatorChar);
							var backupFilePath = backupFolder.CombinePath(dirName);

							entry.FullPath.CopyFile(backupFilePath, true);
						}
						catch (Exception ex)
						{
							logger.Debug(ex, "Unable to copy modified file " + entry.FullPath + ". " + ex.Message);
						}
					}
				}
			}
		}

		/// <summary>
		/// Restores modified installation files after an upgrade
		/// </summary>
		public void RestoreModifiedFiles()
		{
			var storageServerFolderNotBackedUp = !storageServerFolderBackedUp && paths.StorageServerInstallFolderExists;

			var entries = FileSystem.GetEntries(backupFolder, default(ReturnDirectories), SearchOption.AllDirectories, null);

			foreach (var entry in entries)
			{
				var dirName = entry.FullPath.Substring(backupFolder.Length).Trim(Path.DirectorySeparatorChar);
				// If the StorageServer folder appeared after the backup, each file is restored
				// both to its old place and inside that folder.
				var filePaths = storageServerFolderNotBackedUp
					? new[]
					{
						paths.InstallFolder.CombinePath(dirName),
						paths.StorageServerInstallFolder.CombinePath(dirName)
					}
					: new[] { paths.InstallFolder.CombinePath(dirName) };

				foreach (var filePath in filePaths)
				{
					// Only targets that already exist are overwritten, except names ending in
					// custom.config, which are restored even when absent.
					if (File.Exists(filePath) || filePath.ToLower().EndsWith("custom.config"))
					{
						var ctr = 0;
						var success = false;
						while (!success)
						{
							try
							{
								entry.FullPath.CopyFile(filePath, false);
								success = true;
							}
							catch (Exception ex)
							{
								// Up to five failures are retried with a one-second pause after
								// each. The sixth failure ends the loop without logging, so there
								// are at most six copy attempts per target.
								ctr++;

								if (ctr <= 5)
								{
									logger.Debug(ex, "Unable to restore modified file " + entry.FullPath + ". " + ex.Message);
									System.Threading.Thread.Sleep(1000);
								}
								else
								{
									break;
								}
							}
						}
					}
				}
			}
		}
	}
}
