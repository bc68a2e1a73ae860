using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Garmevan.StoragePlatform.Comm.Sys.Accounts;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.BackupClient;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Events;
using Garmevan.StoragePlatform.StorageServer.Interface;
using Garmevan.StoragePlatform.StorageServer.Properties;
using Garmevan.StoragePlatform.StorageServer.SingleInstanceStorage;
using NLog;
using Renvinex.Utilities;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.FileSystem;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.StorageServer
{
    /// <summary>
    /// Finds the accounts of this server: each account is a folder named by its GUID on one of the
    /// storage volumes (&lt;volume&gt;/&lt;AccountGuid&gt;), holding Settings.txt, LocalSettings.txt,
    /// Data/ and Backups/; the volume's .Global folder holds the data shared by its accounts.
    /// </summary>
    public class AccountManager : IAccountManager
    {
        private const string SettingsFileName = "Settings.txt";
        private const string LocalSettingsFileName = "LocalSettings.txt";

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly ISSFactory ssFactory;

        /// <remarks>Settings are not read here: SSGlobals creates an account manager before its settings are loaded.</remarks>
        public AccountManager(ISSFactory ssFactory)
        {
            this.ssFactory = ssFactory;
        }

        private static IEnumerable<string> Volumes => SSGlobals.Settings.StorageVolumes ?? new string[0];

        #region Account directory and settings methods

        /// <summary>1 when the account has its GUID folder, 0 when it has none (legacy or unknown).</summary>
        public int GetAccountVersion(string accountGuid) =>
            accountGuid.IsGuid() && Volumes.Any(volume => Directory.Exists(volume.CombinePath(accountGuid))) ? 1 : 0;

        /// <summary>
        /// The account's folder on the volume that holds it; for an account that is on no volume yet,
        /// the folder it gets on the volume with the most free space.
        /// </summary>
        public string GetAccountDirectory(string accountGuid)
        {
            foreach (string volume in Volumes)
            {
                string accountDir = volume.CombinePath(accountGuid);
                if (Directory.Exists(accountDir))
                {
                    return accountDir;
                }
            }

            string newVolume = Volumes
                .OrderByDescending(volume => GetFreeSpace(volume))
                .FirstOrDefault();
            return newVolume?.CombinePath(accountGuid);
        }

        private static long GetFreeSpace(string volume)
        {
            try
            {
                return new DriveInfo(Path.GetFullPath(volume)).AvailableFreeSpace;
            }
            catch (Exception e)
            {
                logger.Debug(e, Resources.Could_not_get_DriveInfo_for_volume_x, volume);
                return 0;
            }
        }

        /// <summary>The .Global folder beside the account's folder, or null when the account shares no data.</summary>
        public string GetGlobalDirectory(string accountGuid, AccountSettings accountSettings = null)
        {
            string accountDir = GetAccountDirectory(accountGuid);
            accountSettings = accountSettings ?? AccountSettings.GetOrCreate(accountDir.CombinePath(SettingsFileName), accountGuid);
            if (accountSettings.SisDisabled || accountSettings.SisBehaviour == SisBehaviour.DataNotShared)
            {
                return null;
            }

            return Path.GetDirectoryName(accountDir).CombinePath(".Global");
        }

        /// <summary>
        /// Writes the settings the account server sends into the account's Settings.txt, and creates
        /// the account's folder when it is new. With a user key, the key must open the account's
        /// FixedKey; the data key it opens is cached for the account's tasks.
        /// </summary>
        public SPResponseCode UpdateAccountSettings(Dictionary<string, string> settings, byte[] userKey, bool updateMirror = true)
        {
            if (!settings.TryGetValue("AccountGuid", out string accountGuid) || !accountGuid.IsGuid())
            {
                return SPResponseCode.AccountNotFound;
            }

            string accountDir = GetAccountDirectory(accountGuid);
            if (accountDir == null)
            {
                logger.Error(Resources.Check_the_StorageVolumes_element_in_the_settings_xml_file_has_a_valid_path);
                return SPResponseCode.AccountNotFound;
            }

            string settingsFile = accountDir.CombinePath(SettingsFileName);
            AccountSettings accountSettings = File.Exists(settingsFile) ? new AccountSettings(settingsFile, ssFactory) : new AccountSettings();
            foreach (KeyValuePair<string, string> setting in settings)
            {
                accountSettings[setting.Key] = setting.Value;
            }

            if (userKey != null)
            {
                if (!SPUtils.TryGetDataKey(accountSettings.FixedKey, accountGuid, userKey, out byte[] dataKey, out bool _))
                {
                    logger.Warn(Resources.Incorrect_UserKey_supplied_for_account_x, accountGuid);
                    return SPResponseCode.AuthError;
                }

                SSGlobals.DataKeyCache[accountGuid] = dataKey;
                SSGlobals.DataKeyCache[Conversion.ToHex(Conversion.ToSHA1Hash(accountGuid))] = userKey.Range(0);
            }

            try
            {
                Directory.CreateDirectory(accountDir.CombinePath("Data"));
                Directory.CreateDirectory(accountDir.CombinePath("Backups"));
                accountSettings.FileName = settingsFile;
                accountSettings.SaveToFile(settingsFile);
            }
            catch (Exception e)
            {
                logger.Error(e, Resources.Could_not_update_account_settings_for_account_x, accountGuid);
                throw;
            }

            if (updateMirror && !SSGlobals.Settings.MirrorUser.IsNullOrEmpty())
            {
                try
                {
                    SSGlobals.GetMirrorProxy<ISSAccountService>()?.UpdateAccountSettings(settings, userKey);
                }
                catch (Exception e)
                {
                    logger.Warn(e, Resources.Could_not_update_account_settings_for_account_x, accountGuid);
                }
            }

            return SPResponseCode.OK;
        }

        /// <summary>Updates the settings of each account of the list that is on this server.</summary>
        public void UpdateSettingsForMultipleAccounts(string[] settingsAsSingleLines)
        {
            foreach (string line in settingsAsSingleLines)
            {
                Dictionary<string, string> settings = line.ToNameValueList(StringComparer.OrdinalIgnoreCase);
                if (settings.TryGetValue("AccountGuid", out string accountGuid) && accountGuid.IsGuid() &&
                    File.Exists(GetAccountDirectory(accountGuid).CombinePath(SettingsFileName)))
                {
                    UpdateAccountSettings(settings, null);
                }
            }
        }

        /// <summary>
        /// Writes to the stream, one line each, the data files that the data indexes of the accounts
        /// with a cached key reference and that are not on disk ("AccountGuid thumbprint").
        /// </summary>
        public void GetMissingFiles(Stream fileNameStream)
        {
            using (var writer = new StreamWriter(fileNameStream))
            {
                foreach (string accountGuid in GetAllAccountGuids())
                {
                    if (!SSGlobals.DataKeyCache.TryGetValue(accountGuid, out byte[] dataKey))
                    {
                        continue;
                    }

                    using (DataIndex dataIndex = DataIndex.GetIndex(GetAccountDirectory(accountGuid), dataKey))
                    {
                        foreach (InstanceEntry entry in dataIndex.GetMissingFiles())
                        {
                            writer.WriteLine(accountGuid + " " + entry.Thumbprint);
                        }
                    }
                }
            }
        }

        /// <summary>Time of the newest file in the account's BriefCase folder, or null when it has none.</summary>
        public DateTime? GetLastBriefDate(string accountGuid)
        {
            string briefDir = GetAccountDirectory(accountGuid).CombinePath("BriefCase");
            if (!Directory.Exists(briefDir))
            {
                return null;
            }

            return new DirectoryInfo(briefDir).EnumerateFiles().Select(file => (DateTime?)file.LastWriteTimeUtc).Max();
        }

        /// <summary>The folder snapshots of the account are imported from ("import") or exported to (any other action).</summary>
        public string GetImportExportFolder(string accountGuid, string action) =>
            (action.SameText("import") ? SSGlobals.Settings.SnapshotImportFolder : SSGlobals.Settings.RestoreExportFolder).CombinePath(accountGuid);

        public string GetProfileXml(string accountGuid) => GetAccountSettings(new Guid(accountGuid)).ProfileXML;

        public AccountSettings GetAccountSettings(Guid accountGuid)
        {
            string guid = accountGuid.ToString();
            return AccountSettings.GetOrCreate(GetAccountDirectory(guid).CombinePath(SettingsFileName), guid);
        }

        public IEnumerable<string> GetAccountGuidsMirroredByMirrorUser(string mirrorUser) =>
            GetAccountDirsMirroredByMirrorUser(mirrorUser).Select(Path.GetFileName);

        /// <summary>The accounts that the mirror user (stored as user@address in LocalSettings.txt) mirrors to this server.</summary>
        public IEnumerable<string> GetAccountDirsMirroredByMirrorUser(string mirrorUser) =>
            GetAllAccountDirs().Where(accountDir =>
            {
                string accountMirrorUser = LocalSettings.GetOrCreate(accountDir.CombinePath(LocalSettingsFileName), Path.GetFileName(accountDir)).MirrorUser;
                return !accountMirrorUser.IsNullOrEmpty() &&
                       (accountMirrorUser.SameText(mirrorUser) || accountMirrorUser.StartsWith(mirrorUser + "@", StringComparison.OrdinalIgnoreCase));
            });

        /// <summary>The accounts whose home server is the given server.</summary>
        public IEnumerable<string> GetAccountDirsMirroredByServer(string homeServerGuid) =>
            GetAllAccountDirs().Where(accountDir =>
                AccountSettings.GetOrCreate(accountDir.CombinePath(SettingsFileName), Path.GetFileName(accountDir)).HomeServerGuid.SameText(homeServerGuid));

        public IEnumerable<string> GetAllAccountGuids() => GetAllAccountDirsInformation().Select(info => info.Name);

        /// <summary>The GUID-named folders on all volumes that hold a Settings.txt.</summary>
        public IEnumerable<FileInformation> GetAllAccountDirsInformation() =>
            Volumes.Where(Directory.Exists).SelectMany(volume => Storage.FileSystem.GetEntries(
                volume, ReturnDirectories.Only, SearchOption.TopDirectoryOnly,
                info => info.Name.IsGuid() && File.Exists(info.FullPath.CombinePath(SettingsFileName))));

        /// <summary>The legacy account folders (Group_Account) on all volumes.</summary>
        public IEnumerable<FileInformation> GetAllLegacyAccountDirsInformation() =>
            Volumes.Where(Directory.Exists).SelectMany(volume => Storage.FileSystem.GetEntries(
                volume, ReturnDirectories.Only, SearchOption.TopDirectoryOnly,
                info => info.Name.IndexOf('_') >= 0));

        public IEnumerable<string> GetAllAccountDirs() => GetAllAccountDirsInformation().Select(info => info.FullPath);

        /// <summary>The GUID of the account with this group and name, or null.</summary>
        public string GetAccountGuid(string accountGroup, string accountName)
        {
            foreach (string accountDir in GetAllAccountDirs())
            {
                AccountSettings settings = AccountSettings.GetOrCreate(accountDir.CombinePath(SettingsFileName), Path.GetFileName(accountDir));
                if (settings.AccountName.SameText(accountName) && settings.AccountGroup.SameText(accountGroup))
                {
                    return settings.AccountGuid;
                }
            }

            return null;
        }

        /// <summary>Asks the account server for the settings of each account folder that has no Settings.txt.</summary>
        public void LookForOrphanAccounts()
        {
            IEnumerable<FileInformation> orphans = Volumes.Where(Directory.Exists).SelectMany(volume => Storage.FileSystem.GetEntries(
                volume, ReturnDirectories.Only, SearchOption.TopDirectoryOnly,
                info => info.Name.IsGuid() && !File.Exists(info.FullPath.CombinePath(SettingsFileName))));
            foreach (FileInformation orphan in orphans)
            {
                logger.Warn(Resources.Account_with_GUID_x_does_not_have_a_settings_txt_file, orphan.Name);
                TryQueueEventToRequestSettingsFromAS(orphan.Name);
            }
        }

        /// <summary>Queues a roll-up of the account, which removes the backups past its retention.</summary>
        public void QueueRollUpCheck(string accountGuid)
        {
            ssFactory.CreateTaskManager<ISSTaskManager>().QueueTask(StorageServerTasks.RollUp, accountGuid);
        }

        #endregion

        #region Get Generation Methods

        public bool TryGetGeneration(string accountGuid, out int generation, bool requestSettingsIfMissing = true)
        {
            generation = 0;
            string settingsFile = GetAccountDirectory(accountGuid)?.CombinePath(SettingsFileName);
            if (settingsFile != null && File.Exists(settingsFile))
            {
                AccountSettings settings = AccountSettings.GetOrCreate(settingsFile, accountGuid);
                if (settings.ContainsKey("Generation"))
                {
                    generation = settings.Generation;
                    return true;
                }
            }

            if (requestSettingsIfMissing)
            {
                TryQueueEventToRequestSettingsFromAS(accountGuid);
            }

            return false;
        }

        /// <summary>Queues an account-settings event, which makes the account server send the account's settings.</summary>
        public bool TryQueueEventToRequestSettingsFromAS(string accountGuid)
        {
            try
            {
                ssFactory.CreateEventManager().QueueEvent(new AccountSettingsEventArgs { AccountGuid = accountGuid });
                return true;
            }
            catch (Exception e)
            {
                logger.Debug(e, "Could not request the settings of account {0} from the AccountServer", accountGuid);
                return false;
            }
        }

        #endregion
    }
}
