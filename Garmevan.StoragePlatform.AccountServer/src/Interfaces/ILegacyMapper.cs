using System.Collections.Generic;

using Garmevan.StoragePlatform.AccountServer.Params;
using Garmevan.StoragePlatform.Common.Enums;

namespace Garmevan.StoragePlatform.AccountServer.Interfaces
{
    /// <summary>
    /// Maps the names that the legacy interfaces (XML-RPC, the client and deploy APIs) use for groups, accounts
    /// and servers to their database ids, and back.
    /// </summary>
    public interface ILegacyMapper
    {
        /// <summary>Id of the root group (the group without a parent).</summary>
        int RootGroupId { get; }

        /// <summary>The id of the group given by its id, GUID or name; null when there is none.</summary>
        int? GetGroupId(string group);

        /// <summary>The id of the group given by its id, GUID or name; throws when there is none.</summary>
        int GetValidGroupId(string group);

        /// <summary>The ids of the groups (each must exist).</summary>
        int[] GetGroupIds(IEnumerable<string> groups);

        /// <summary>The name of the group; null when there is none.</summary>
        string GetGroupName(int groupId);

        /// <summary>The certificate the group inherits from the nearest group above it that has one; null when none has.</summary>
        string GetGroupCert(int groupId);

        /// <summary>The GUID of the account in the group; null when there is none.</summary>
        string GetAccountGuid(string groupName, string accountName);

        /// <summary>The id of the account; null when there is none.</summary>
        int? GetAccountId(string accountGuid);

        /// <summary>The id of the account in the group; null when there is none.</summary>
        int? GetAccountId(string groupName, string accountName);

        /// <summary>The group of the account; -1 when there is no such account.</summary>
        int? GetAccountGroupId(string accountGuid);

        /// <summary>"group/account" of the account; null when there is none.</summary>
        string GetFullAccountName(string accountGuid);

        /// <summary>The account (given by GUID or "group/account") and its storage server; null when there is none.</summary>
        AccountParam GetAccountParams(string account);

        /// <summary>The accounts (given by GUID or "group/account") and their storage servers (each must exist).</summary>
        List<AccountParam> GetAccountParams(IEnumerable<string> accounts);

        /// <summary>The account by its id, from the cache; null when there is none.</summary>
        AccountIdentity GetCachedAccountIdentity(int accountId);

        /// <summary>The id of the server at the address; throws ApplicationException when there is none.</summary>
        int GetServerId(string ip, int port);

        /// <summary>The id of the server of the type at the address; throws ApplicationException when there is none.</summary>
        int GetServerId(string ip, int port, PresetServerType type);

        /// <summary>The server at the address; null when there is none.</summary>
        IBackupServer GetServerByIpAndPort(string ip, int port);

        /// <summary>The server with the GUID, from the cache; throws EntryNotFoundException when there is none.</summary>
        ServerIdentity GetServerIdentityByGuid(string serverGuid);

        /// <summary>The server at "ip:port", from the cache; null when there is none.</summary>
        ServerIdentity GetServerIdentityByIpPort(string ipPort);

        /// <summary>"name:port" of each slave account server.</summary>
        IEnumerable<string> GetAccountServers();

        /// <summary>Forgets the cached accounts and groups.</summary>
        void ClearCache();

        /// <summary>Forgets the cached accounts.</summary>
        void ClearAccountCache();

        /// <summary>Forgets the cached groups.</summary>
        void ClearGroupCache();

        /// <summary>Forgets the cached servers.</summary>
        void ClearServerCache();
    }
}
