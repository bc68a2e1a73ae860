/*
 * Contract for account lookups and maintenance on the storage server, keyed mostly by account guid
 * strings. The backup-client authenticators use GetAccountGuid to resolve a group and account name
 * to a guid, and GetAccountDirectory to find the folder that holds Settings.txt. Other members
 * cover settings updates, directory lists for mirrored accounts, orphan scans, roll-up queuing and
 * reading an account's generation.
 */
using System.Collections.Generic;
using System.IO;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.BackupClient;
using Garmevan.StoragePlatform.StorageServer.Structs;
using Renvinex.Utilities.FileSystem;

namespace Garmevan.StoragePlatform.StorageServer.Interface
{
    public interface IAccountManager
    {
        #region Account directory and settings methods

        int GetAccountVersion(string accountGuid);

        string GetAccountDirectory(string accountGuid);

        string GetGlobalDirectory(string accountGuid, AccountSettings accountSettings = null);

        SPResponseCode UpdateAccountSettings(Dictionary<string, string> settings, byte[] userKey, bool updateMirror = true);

        void UpdateSettingsForMultipleAccounts(string[] settingsAsSingleLines);

        void GetMissingFiles(Stream fileNameStream);

        System.DateTime? GetLastBriefDate(string accountGuid);

        string GetImportExportFolder(string accountGuid, string action);

        string GetProfileXml(string accountGuid);
        
        AccountSettings GetAccountSettings(System.Guid accountGuid);

        IEnumerable<string> GetAccountGuidsMirroredByMirrorUser(string mirrorUser);

        IEnumerable<string> GetAccountDirsMirroredByMirrorUser(string mirrorUser);

        IEnumerable<string> GetAccountDirsMirroredByServer(string homeServerGuid);

        IEnumerable<string> GetAllAccountGuids();

        IEnumerable<FileInformation> GetAllAccountDirsInformation();

        IEnumerable<FileInformation> GetAllLegacyAccountDirsInformation();

        IEnumerable<string> GetAllAccountDirs();

        /// <summary>
        /// Callers in BackupClientAuthentication treat a null result as an account that does not
        /// exist.
        /// </summary>
        string GetAccountGuid(string accountGroup, string accountName);

        void LookForOrphanAccounts();

        void QueueRollUpCheck(string accountGuid);
        #endregion

        #region Get Generation Methods

        /// <summary>
        /// requestSettingsIfMissing defaults to true, so callers that want a pure lookup must pass
        /// false.
        /// </summary>
        bool TryGetGeneration(string accountGuid, out int generation, bool requestSettingsIfMissing = true);

        bool TryQueueEventToRequestSettingsFromAS(string accountGuid);

        #endregion
    }
}
