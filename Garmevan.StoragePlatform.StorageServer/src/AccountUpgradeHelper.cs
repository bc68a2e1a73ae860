/*
 * Lets a storage server find and upgrade old-format account folders, and apply account settings
 * that a source server pushes to it as a mirror. Legacy folders are found by scanning the storage
 * volumes. Their upgrade is queued as a task with a name-to-GUID list, and that list is also
 * offered to the mirror server. An account update caches the data key, reconciles the data
 * generation, merges the local settings file and then stores the settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Exceptions;
using Garmevan.StoragePlatform.Common.Structs;
using Garmevan.StoragePlatform.Indexing;
using NLog;
using Renvinex.Utilities;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Diagnostics;
using Renvinex.Utilities.FileSystem;
using static Renvinex.Utilities.Storage;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.StorageServer
{
	public class AccountUpgradeHelper : Interface.IAccountUpgradeHelper
	{
		private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

		private Interface.IActivityManager ActivityManager { get; }
		private Interface.ISSTaskManager TaskManager { get; }
		private Interface.IAccountManager AccountManager { get; }

		public AccountUpgradeHelper(Interface.IActivityManager activityManager, Interface.ISSTaskManager taskManager, Interface.IAccountManager accountManager)
		{
			ActivityManager = activityManager;
			TaskManager = taskManager;
			AccountManager = accountManager;
		}

		public IEnumerable<string> GetLegacyAccounts()
		{
			// A top-level directory on any storage volume counts as legacy if its name contains an
			// underscore or it holds a Bak64 subdirectory, so "acme_01" is returned by name.
			return from volume in SSGlobals.Settings.StorageVolumes
					from dir in Renvinex.Utilities.Storage.FileSystem.GetEntries(volume, ReturnDirectories.ExcludeFiles, SearchOption.TopDirectoryOnly, info => (info.Name.IndexOf('_') >= 0 || Directory.Exists(Formatting.CombinePath(info.FullPath, "Bak64")))).Select(info => info.Name)
					select dir;
		}

		public void UpgradeLegacyAccounts(string nameGuidLookup)
		{
			var nameGuids = nameGuidLookup.ToNameValueList(StringComparer.OrdinalIgnoreCase);
			// An empty list does nothing: nothing is logged, sent or queued.
			if (nameGuids.Count > 0)
			{
				_logger.Info(Properties.Resources.Upgrading_legacy_account_folders);

				// A mirror failure is only logged as a warning, so the upgrade task is still
				// queued; a null proxy skips the call.
				try
				{
					// We send these GUIDs to a mirror as well in case we have to set source server identities in future
					var mirrorProxy = SSGlobals.GetMirrorProxy<Comm.Sys.Accounts.ISSAccountService>(true);
					if (mirrorProxy != null)
					{
						mirrorProxy.SetAccountGuids(nameGuidLookup);
					}
				}
				catch (Exception)
				{
					_logger.Warn(Properties.Resources.Could_not_send_account_Guids_to_mirror_server);
				}

				this.TaskManager.QueueTask(StorageServerTasks.UpgradeLegacy, string.Empty, nameGuids);
			}
		}

		public void UpdateAccount(CallContext callContext, string accountGuid, byte[] dataKey, string settings, string localSettings)
		{
			var accSettings = new AccountSettings(settings, StringComparer.OrdinalIgnoreCase);

			// Runs before the settings are stored, so any generation it resets is what
			// UpdateAccountSettings receives.
			ValidateMirrorServerGeneration(accountGuid, accSettings);

			// A null or empty key leaves any key already cached for the account in place.
			if (dataKey != null && dataKey.Length > 0)
			{
				SSGlobals.DataKeyCache[accountGuid] = dataKey;
			}

			var rootDir = this.AccountManager.GetAccountDirectory(accountGuid);

			if (!Renvinex.Utilities.Storage.FileSystem.DirectoryExists(rootDir))
			{
				// With no account folder and mirroring disabled, the update stops here: the key
				// cached above stays, but no local or stored settings change.
				if (!accSettings.MirroringEnabled)
				{
					return;
				}

				Renvinex.Utilities.Storage.FileSystem.CreateDirectory(rootDir);
			}

			MergeLocalSettingFile(callContext, rootDir, localSettings);

			this.AccountManager.UpdateAccountSettings(accSettings, null, false);
		}

		/// <summary>
		/// Returns false when no data key is cached; otherwise queues a format upgrade unless one
		/// is already running, and returns true.
		/// </summary>
		private bool InitialiseLevel2Upgrade(string accountGuid)
		{
			if (!SSGlobals.DataKeyCache.ContainsKey(accountGuid))
			{
				return false;
			}

			if (ActivityManager.GetAccountActivity(accountGuid).Contains(ActivityType.Upgrading2))
			{
				return true;
			}

			TaskManager.QueueTask(StorageServerTasks.UpgradeAccountFormat, accountGuid);

			return true;
		}

		private void ValidateMirrorServerGeneration(string accountGuid, AccountSettings accSettings)
		{
			if (accSettings == null)
			{
				return;
			}

			if (!AccountManager.TryGetGeneration(accountGuid, out var generation, false))
			{
				return;
			}

			var masterGeneration = accSettings.Generation;

			if (generation == masterGeneration)
			{
				return;
			}

			_logger.Warn("Data generation on the source server is {0}, while generation on this server is {1} for account GUID {2}", masterGeneration, generation, accountGuid);

			// Only a lower local generation against a source generation of 3 is acted on; other
			// mismatches are just logged. The settings then carry the local value, e.g. 2 rather
			// than 3.
			if (generation < masterGeneration && masterGeneration == 3)
			{
				_logger.Info("Queuing ConvertData task");

				TaskManager.QueueTask(StorageServerTasks.ConvertData, accountGuid);

				accSettings.Remove("Generation");
				accSettings.Generation = generation;
			}
		}

		private void MergeLocalSettingFile(CallContext callContext, string accountDir, string settingsToMerge)
		{
			var localSettFile = Formatting.CombinePath(accountDir, "LocalSettings.txt");

			LocalSettings locSettings;

			// An existing file keeps its other keys and takes incoming values for matching ones;
			// otherwise the file is built from the incoming values alone.
			if (Renvinex.Utilities.Storage.FileSystem.FileExists(localSettFile))
			{
				locSettings = LocalSettings.GetOrCreate(localSettFile, null);

				var settingsToInsert = new Dictionary<string, string>(25, StringComparer.OrdinalIgnoreCase);

				settingsToInsert.AddNameValueList(settingsToMerge);

				LocalSettings.RemoveUnwantedSettings(settingsToInsert);

				foreach (var item in settingsToInsert)
				{
					locSettings.SetValue(item.Key, item.Value);
				}
			}
			else
			{
				locSettings = new LocalSettings(settingsToMerge, StringComparer.OrdinalIgnoreCase);

				LocalSettings.RemoveUnwantedSettings(locSettings);
			}

			// Every merge marks the account as a mirror and records the caller as user@address
			// before saving.
			locSettings.MirrorUser = callContext.UserName + "@" + callContext.RemoteAddress;
			locSettings.AccountType = "Mirror";

			locSettings.SaveToFile(localSettFile);
		}
	}
}
