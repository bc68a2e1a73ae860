/*
 * Checks a client's request for a new backup account and, when it passes, stores the account and
 * its plugin licences. The checks run in a fixed order and stop at the first failure, which
 * returns a response code and a null account: slave server, group, group key, duplicate name,
 * group limit, then storage server. The account gets a new guid and a random 32-byte data key,
 * which goes only into the fixed key built with the user key. UpdateAccountSettingsOnSS hands the
 * request's user key to IBackupAccountHelper and logs a warning, not an exception, on failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

using Garmevan.StoragePlatform.AccountServer.DataAccess;
using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.BackupClient;

using NLog;

using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.AccountServer
{
    /// <summary>
    /// Creates the backup accounts that clients, installers and the console ask for: in the named group, on the
    /// group's storage server, with the account key locking a new data key, and the password kept as its hash.
    /// </summary>
    public class ClientRequestHelper : IClientRequestHelper
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly StoragePlatformEntities db;
        private readonly ILegacyMapper legacyMapper;
        private readonly IBackupAccountHelper backupAccountHelper;

        public ClientRequestHelper(StoragePlatformEntities db, ILegacyMapper legacyMapper, IBackupAccountHelper backupAccountHelper)
        {
            this.db = db;
            this.legacyMapper = legacyMapper;
            this.backupAccountHelper = backupAccountHelper;
        }

        /// <inheritdoc />
        public (IBackupAccount account, SPResponseCode code, string message) CreateAccount(ClientRequest request)
        {
            // A slave account server refuses before any database read.
            if (ASGlobals.Settings.IsSlave)
            {
                return (null, SPResponseCode.SlaveAccountServer, null);
            }

            int? groupId = legacyMapper.GetGroupId(request.GroupName);
            // An unmapped group name and a deleted group both end as GroupNotFound.
            BackupGroups group = groupId == null ? null : db.BackupGroup.FirstOrDefault(g => g.Id == groupId.Value && !g.Deleted);
            if (group == null)
            {
                return (null, SPResponseCode.GroupNotFound, null);
            }

            // The group's own key, or the server's admin password (which the console's calls hand in).
            if (string.IsNullOrEmpty(request.GroupKey) || (request.GroupKey != group.GroupKey && request.GroupKey != ASGlobals.Settings.AdminPass))
            {
                return (null, SPResponseCode.IncorrectGroupKeySupplied, "Incorrect group key supplied for group " + group.Name);
            }

            // The query is deferred, so Any and Count each query the database; only live accounts
            // count, so a deleted account's name can be taken again.
            var accounts = db.BackupAccount.Where(a => a.BackupGroupId == group.Id && !a.Deleted);
            if (accounts.Any(a => a.AccountName == request.AccountName))
            {
                return (null, SPResponseCode.AccountAlreadyExists, null);
            }

            // A MaxUsers of 0 or less means no limit; with MaxUsers 10 and 10 live accounts the
            // request gets GroupLimit.
            if (group.MaxUsers > 0 && accounts.Count() >= group.MaxUsers)
            {
                return (null, SPResponseCode.GroupLimit, null);
            }

            int? serverId = GetStorageServerId(group);
            if (serverId == null)
            {
                return (null, SPResponseCode.NoOnlineStorageServers, null);
            }

            // The guid goes both into the fixed key and back to the caller on request.AccountGuid.
            string accountGuid = Guid.NewGuid().ToString();
            byte[] dataKey = RandomNumberGenerator.GetBytes(32);
            var account = new BackupAccount
            {
                Guid = accountGuid,
                AccountName = request.AccountName,
                BackupGroupId = group.Id,
                BackupServerId = serverId,
                Generation = request.Generation,
                ClientProtocolVersion = request.ProtocolVersion,
                TypeId = (int)request.Type,
                Limit = request.Limit,
                FixedKey = SPUtils.GetFixedKey(accountGuid, request.UserKey, dataKey),
                PasswordHash = AccountManager.HashPassword(request.Password)
            };
            // The account is saved before the plugin rows are added, which refer to account.Id.
            account.Save();
            request.AccountGuid = accountGuid;

            // The account takes a licence of each plugin it asks for, as the group's licence counts see it.
            foreach (var plugin in request.Plugins ?? new List<ClientPlugin>())
            {
                // Plugins are matched by licence number; a number with no Plugin row is skipped
                // without error, and a null list adds none.
                var pluginId = db.Plugin.Where(p => p.LicenceNr == plugin.Nr).Select(p => (int?)p.Id).FirstOrDefault();
                if (pluginId.HasValue)
                {
                    db.BackupAccountPlugin.Add(new BackupAccountPlugins { BackupAccountId = account.Id, PluginId = pluginId.Value });
                }
            }

            // Commits the plugin rows; the mapper's account cache is cleared only after this
            // commit.
            db.SaveChanges();
            legacyMapper.ClearAccountCache();
            logger.Info("Account {0} created in group {1}", request.AccountName, group.Name);
            return (account, SPResponseCode.OK, null);
        }

        /// <inheritdoc />
        public void UpdateAccountSettingsOnSS(ClientRequest request, IBackupAccountInfo accountInfo, ref IBackupAccount account)
        {
            // Starts as OK; the helper sets the reason through ref, and it may also replace the
            // account it is handed.
            SPResponseCode ret = SPResponseCode.OK;
            if (!backupAccountHelper.UpdateAccountSettingsOnSS(accountInfo, ref account, ref ret, request.UserKey))
            {
                logger.Warn("Settings of account {0} not sent to its StorageServer: {1}", request.AccountName, ret);
            }
        }

        /// <summary>The storage server of the group, else of the nearest group above it that has one; a group allocated
        /// to a storage pool takes a storage server of the pool that accepts new accounts (an online one first).</summary>
        private int? GetStorageServerId(BackupGroups group)
        {
            // Each level tries its own server, then its pool, then moves to the parent. A group
            // with a pool returns the pool's answer even when it is null, so the parent is never
            // asked; the parent lookup does not filter deleted groups, unlike the group lookup in
            // CreateAccount.
            while (group != null)
            {
                if (group.BackupServerId != null)
                {
                    return group.BackupServerId;
                }

                int? poolId = group.StoragePoolId;
                if (poolId != null)
                {
                    var typeId = (int)Garmevan.StoragePlatform.Common.Enums.PresetServerType.StorageServer;
                    // Sorting by OnLine == true descending puts online servers before offline or
                    // unknown ones; the lowest Id breaks ties.
                    return db.BackupServer.Where(s => s.StoragePoolId == poolId && s.ServerTypeId == typeId && !s.Deleted && !s.NoNewAccounts)
                        .OrderByDescending(s => s.OnLine == true).ThenBy(s => s.Id).Select(s => (int?)s.Id).FirstOrDefault();
                }

                int? parentId = group.ParentId;
                group = parentId == null ? null : db.BackupGroup.FirstOrDefault(g => g.Id == parentId.Value);
            }

            return null;
        }
    }
}
