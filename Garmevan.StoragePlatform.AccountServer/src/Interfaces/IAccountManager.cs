using System.Collections.Generic;
using System;
namespace Garmevan.StoragePlatform.AccountServer.Interfaces
{
    /// <summary>The backup accounts of the groups: their passwords, names and states.</summary>
    public interface IAccountManager
    {
        /// <summary>Deletes the account on its storage server, then marks it deleted here.</summary>
        void DeleteAccount(string accountGuid);

        /// <summary>Whether the password is the account's.</summary>
        bool VerifyPassword(string accountGuid, string password);

        /// <summary>Sets a new password; throws ApplicationException when the old one is not the account's.</summary>
        void ChangePassword(string accountGuid, string oldPassword, string newPassword);

        /// <summary>Whether the password is that of the account with the name in the group.</summary>
        bool IsUserPassword(int groupId, string userName, string password);

        /// <summary>Sets the password of the account with the name in the group without the old one.</summary>
        void OverrideUserPassword(int groupId, string userName, string newPassword);

        /// <summary>Renames the account; throws when its group holds an account with the name.</summary>
        void RenameAccount(string accountGuid, string newName);

        /// <summary>The protocol version of the account's client as it last told it; null when unknown or there is no such account.</summary>
        int? ClientProtocolVersion(string accountGuid);

        /// <summary>Sets the console's notes on the account.</summary>
        void UpdateNote(string accountGuid, string notes);

        /// <summary>Enables or disables the accounts with the names in the group, and lets them back up or not.</summary>
        void SetAccountEnabled(int groupId, string[] userNames, bool enabled, bool backupEnabled);
            /// <summary>The changes of the accounts after the date.</summary>
        DataContract.AuditTrail[] GetAuditTrail(DateTime afterDate);

        /// <summary>A page (1-based) of the accounts, ordered by name.</summary>
        DataContract.AccountInfo[] GetUserDataList(int pageIndex, int pageSize);

        /// <summary>A page (1-based) of the accounts of the group (all when null) and of the name (all when empty), ordered by name.</summary>
        DataContract.AccountInfo[] GetUserDataList(int? groupId, string userName, int pageIndex, int pageSize);

        /// <summary>Deletes the named accounts of the group (a name not found throws unless ignoreMissing).</summary>
        void DeleteAccounts(int groupId, string[] accountNames, bool ignoreMissing, int? hoursOnSS, int? hoursOnMS);

        /// <summary>The names that name accounts of the group.</summary>
        string[] CheckAccounts(int groupId, string[] userNames);

        /// <summary>Where the named accounts of the group are kept, with their limits.</summary>
        DataContract.AccountStorageDetails[] GetAccountStorageDetails(int groupId, string[] userNames);

        /// <summary>Sets the limit (MB) of the named accounts; an error message for each that fails.</summary>
        DataContract.ErrorMessages[] UpdateUsersLimit(int groupId, string[] userNames, int newLimit);

        /// <summary>Sets the named accounts registered (type 1) or evaluation (type 0); an error message for each that fails.</summary>
        DataContract.ErrorMessages[] UpdateUsersType(int groupId, string[] userNames, bool registered);

        /// <summary>Records the named accounts as kept on the server at ip:port.</summary>
        void UpdateUsersSSIP(int groupId, string[] userNames, string fileServerIPandPort);
            /// <summary>The backup analyses of the accounts (one entry per analysis value).</summary>
        DataContract.BackupAnalysis[] GetBackupAnalysis();

        /// <summary>The settings the database keeps for the account of the group.</summary>
        DataContract.AccountSettings GetUserSettings(int groupId, string userName);

        /// <summary>The settings of the named accounts of the group, with their plugins' licence numbers.</summary>
        DataContract.AccountSettingsEx[] GetUserSettingsEx(int groupId, string[] userNames);

        /// <summary>Sets the named settings of the account (limit, type, disabled, backupEnabled, autoUpdate, notes).</summary>
        void UpdateUserSettings(int? accountId, CookComputing.XmlRpc.XmlRpcStruct settings);

        /// <summary>The fields (all when none are named) of the named accounts' settings.</summary>
        DataContract.LegacyAccountSettings[] GetUsersSettings(int groupId, string[] userNames, string[] fields);

        /// <summary>Sends the settings to the storage servers of the named accounts.</summary>
        void UpdateUsersSettings(int groupId, string[] userNames, DataContract.LegacyAccountSettings settings);

        /// <summary>Asks the storage server of each account to move it to the server (a task there).</summary>
        void MoveAccountsToStorageServer(Params.ServerParam server, List<Params.AccountParam> accounts, string userName);
            /// <summary>The profiled settings (XML) of the account's group.</summary>
        string GetProfileXml(string accountGuid);

        /// <summary>The account's backup analysis at the date (the last one for no date); null when there is none.</summary>
        Garmevan.StoragePlatform.Common.BackupClient.BackupAnalysisGen3 GetBackupAnalysis(int accountId, DateTime? backupDate);

        /// <summary>The account's restore at the date (the last one for no date); null when there is none.</summary>
        Garmevan.StoragePlatform.Common.BackupClient.RestoreAnalysis GetRestoreAnalysis(int accountId, DateTime? restoreDate);

        /// <summary>The restore that the account's backup analysis at the date allows; null when there is none.</summary>
        Garmevan.StoragePlatform.Common.BackupClient.RestoreAnalysis GetRestoreAnalysisFromBackupAnalysis(int accountId, DateTime? restoreDate);

        /// <summary>The account with its storage server (ServerId, ServerIpPort).</summary>
        Params.AccountParam GetStorageServerForAccount(string accountGuid);

        /// <summary>The mirror servers of the server, and theirs in turn.</summary>
        List<DataContract.ServerInfo> GetMirrorServersRecursive(int? serverId);
    }
}
