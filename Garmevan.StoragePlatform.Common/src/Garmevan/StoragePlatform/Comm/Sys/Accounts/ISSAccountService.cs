/*
 * Declares account operations on a storage server: folder listing, settings updates, moving,
 * deleting and rekeying accounts, setting account GUIDs, and mirror and backup-date queries.
 * UpdateAccountSettings and ChangeAccountKey report their outcome as an SPResponseCode; the rest
 * return data or nothing. ChangeAccountKey takes two old keys as well as the new one. The service
 * is IDisposable, so whoever obtains it must dispose it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.BackupClient;
using Garmevan.StoragePlatform.StorageServer.Structs;

namespace Garmevan.StoragePlatform.Comm.Sys.Accounts
{
    public interface ISSAccountService: IDisposable    {
        bool CommsTestFlag { get; set; }

        List<string> GetFolders(string path, string searchPattern, SearchOption option);

        SPResponseCode UpdateAccountSettings(Dictionary<string, string> settings, byte[] userKey);
        void UpdateAccountsSettings(string[] settings);
        void MoveAccount(string storageServer, string account);
        void DeleteAccount(string account);
        SPResponseCode ChangeAccountKey(string accountGuid, byte[] oldKey, byte[] oldKey2, byte[] newKey);
        void SetAccountGuids(string nameGuidLookup);

        void UpdateAccount(CallContext callContext, string accountGuid,
            byte[] dataKey, string settings, string localSettings);

        List<string> GetMirrorAccounts(CallContext callContext);
        List<DateTime> GetBackupDates(string account);
        MirrorAccountStatus GetAccountStatus(string account);
        IEnumerable<string> GetLegacyAccounts();
    }
}
