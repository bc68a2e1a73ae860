/*
 * Serves the console's older account calls: audit entries, paged account lists, existence checks,
 * storage details, bulk deletes, and bulk changes of limit, type and storage server. Accounts are
 * looked up by group and name through Find, and every change goes through Save, which stamps,
 * stores and audits it. The bulk updates share ForEachAccount, which records a message for each
 * name that is missing or whose change throws, and goes on with the next name. A change of storage
 * server clears the legacy mapper's account cache afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Garmevan.StoragePlatform.AccountServer.DataAccess;
using Garmevan.StoragePlatform.AccountServer.DataContract;
using Garmevan.StoragePlatform.AccountServer.Models;

namespace Garmevan.StoragePlatform.AccountServer
{
    /// <summary>The members of the account manager that the XML-RPC service of the console calls.</summary>
    public partial class AccountManager
    {
        /// <inheritdoc />
        public AuditTrail[] GetAuditTrail(DateTime afterDate)
        {
            using (var db = new StoragePlatformEntities())
            {
                // The inner join drops audit rows whose account row is gone, and there is no
                // Deleted filter, so entries of deleted accounts are returned too. The comparison
                // is strict, so passing the newest LogDateTime already received yields only later
                // entries. ToList runs the query first, and the mapping to AuditTrail happens in
                // memory.
                return (from a in db.AuditBackupAccount
                        join b in db.BackupAccount on a.BackupAccountId equals b.Id
                        where a.LogDateTime > afterDate
                        orderby a.LogDateTime
                        select new { b.AccountName, a.LogDateTime, a.Action, a.OldValue, a.NewValue, a.RPCUser, a.RPCIP }).ToList()
                    .Select(a => new AuditTrail { name = a.AccountName, logDateTime = a.LogDateTime, action = a.Action, oldValue = a.OldValue, newValue = a.NewValue, rpcUser = a.RPCUser, rpcIp = a.RPCIP })
                    .ToArray();
            }
        }

        /// <inheritdoc />
        public AccountInfo[] GetUserDataList(int pageIndex, int pageSize) => GetUserDataList(null, null, pageIndex, pageSize);

        /// <inheritdoc />
        public AccountInfo[] GetUserDataList(int? groupId, string userName, int pageIndex, int pageSize)
        {
            using (var db = new StoragePlatformEntities())
            {
                // pageIndex counts from 1: pageIndex 3 with pageSize 20 gives OFFSET (3 - 1) * 20
                // = 40, and 0 or 1 both give OFFSET 0. A null groupId or userName is sent as
                // DBNull, so its IS NULL test passes, and an empty userName passes the = '' test;
                // in each case that filter is off. The backticks quote the column Limit.
                var rows = db.Database.SqlQuery<AccountRow>(
                    "SELECT a.Guid, a.AccountName, g.Name AS GroupName, s.IP AS ServerIp, s.Port AS ServerPort, a.`Limit`, a.TypeId, a.Disabled, a.BackupEnabled, a.ClientLastIP, a.Notes, a.CreatedOn " +
                    "FROM BackupAccount a JOIN BackupGroup g ON g.Id = a.BackupGroupId LEFT JOIN BackupServer s ON s.Id = a.BackupServerId " +
                    "WHERE a.Deleted = 0 AND (@p0 IS NULL OR a.BackupGroupId = @p0) AND (@p1 IS NULL OR @p1 = '' OR a.AccountName = @p1) " +
                    "ORDER BY a.AccountName LIMIT @p2 OFFSET @p3",
                    (object)groupId ?? DBNull.Value, (object)userName ?? DBNull.Value, pageSize, Math.Max(pageIndex - 1, 0) * pageSize).ToList();
                // storageServer is "ip:port", and it stays null when the LEFT JOIN found no
                // server.
                return rows.Select(r => new AccountInfo
                {
                    accountGuid = r.Guid,
                    accountName = r.AccountName,
                    groupName = r.GroupName,
                    storageServer = r.ServerIp == null ? null : r.ServerIp + ":" + r.ServerPort.GetValueOrDefault().ToString(CultureInfo.InvariantCulture),
                    limit = r.Limit,
                    type = r.TypeId,
                    disabled = r.Disabled,
                    backupEnabled = r.BackupEnabled,
                    clientLastIp = r.ClientLastIP,
                    notes = r.Notes,
                    createdOn = r.CreatedOn,
                }).ToArray();
            }
        }

        /// <inheritdoc />
        public void DeleteAccounts(int groupId, string[] accountNames, bool ignoreMissing, int? hoursOnSS, int? hoursOnMS)
        {
            // Accounts are deleted one at a time, each through DeleteAccount, which also tells its
            // storage server. A missing name throws only after the accounts before it in the array
            // are already deleted.
            foreach (var name in accountNames)
            {
                var account = Find(groupId, name);
                if (account == null)
                {
                    if (ignoreMissing)
                    {
                        continue;
                    }

                    throw new ArgumentException("There is no account " + name);
                }

                DeleteAccount(account.Guid);
            }
        }

        /// <inheritdoc />
        public string[] CheckAccounts(int groupId, string[] userNames)
        {
            // Returns the names that are live accounts of the group, in the order given; a
            // repeated name is returned as often as it is passed.
            return userNames.Where(n => Find(groupId, n) != null).ToArray();
        }

        /// <inheritdoc />
        public AccountStorageDetails[] GetAccountStorageDetails(int groupId, string[] userNames)
        {
            using (var db = new StoragePlatformEntities())
            {
                // Names that are not found are left out, so the result can be shorter than
                // userNames. When the account has no server, or its row is gone, serverIp is null
                // and serverPort is 0.
                return userNames.Select(n => Find(groupId, n)).Where(a => a != null).Select(a =>
                {
                    var server = a.BackupServerId.HasValue ? db.BackupServer.FirstOrDefault(s => s.Id == a.BackupServerId.Value) : null;
                    return new AccountStorageDetails { userName = a.AccountName, accountGuid = a.Guid, serverIp = server?.IP, serverPort = server?.Port ?? 0, limit = a.Limit };
                }).ToArray();
            }
        }

        /// <inheritdoc />
        public ErrorMessages[] UpdateUsersLimit(int groupId, string[] userNames, int newLimit)
        {
            // Save runs even when the limit already equals newLimit, so each account found gets an
            // audit entry.
            return ForEachAccount(groupId, userNames, a =>
            {
                var old = a.Limit;
                a.Limit = newLimit;
                Save(a, "Limit", old, newLimit);
            });
        }

        /// <inheritdoc />
        public ErrorMessages[] UpdateUsersType(int groupId, string[] userNames, bool registered)
        {
            var type = registered ? 1 : 0;
            // As with the limit, each account found is saved and audited even when its TypeId is
            // unchanged.
            return ForEachAccount(groupId, userNames, a =>
            {
                var old = a.TypeId;
                a.TypeId = type;
                Save(a, "TypeId", old, type);
            });
        }

        /// <inheritdoc />
        public void UpdateUsersSSIP(int groupId, string[] userNames, string fileServerIPandPort)
        {
            // ServerParam yields Ip and Port, and only a server row that is not deleted and
            // matches both is used.
            var server = new Params.ServerParam(fileServerIPandPort);
            int serverId;
            using (var db = new StoragePlatformEntities())
            {
                // The cast to int? makes FirstOrDefault return null rather than 0 when no row
                // matches, so the ?? can throw.
                serverId = db.BackupServer.Where(s => s.IP == server.Ip && s.Port == server.Port && !s.Deleted).Select(s => (int?)s.Id).FirstOrDefault()
                           ?? throw new ArgumentException("There is no server " + fileServerIPandPort);
            }

            var errors = ForEachAccount(groupId, userNames, a =>
            {
                var old = a.BackupServerId;
                a.BackupServerId = serverId;
                Save(a, "BackupServerId", old, serverId);
            });
            // Each account is saved on its own, so accounts changed before a failure stay changed.
            // When any name fails, the exception lists every "name: error" pair, and the cache
            // below is not cleared.
            if (errors.Length > 0)
            {
                throw new ArgumentException(string.Join(", ", errors.Select(e => e.userName + ": " + e.error)));
            }

            legacyMapper.ClearAccountCache();
        }

        /// <summary>Runs the change on each named account of the group; an error message for each name not found or failing.</summary>
        private static ErrorMessages[] ForEachAccount(int groupId, string[] userNames, Action<BackupAccount> change)
        {
            var errors = new List<ErrorMessages>();
            foreach (var name in userNames)
            {
                var account = Find(groupId, name);
                if (account == null)
                {
                    errors.Add(new ErrorMessages { userName = name, error = "Account not found" });
                    continue;
                }

                // A throwing change is caught so the remaining names still run. Its message
                // becomes the error for that name.
                try
                {
                    change(account);
                }
                catch (Exception e)
                {
                    errors.Add(new ErrorMessages { userName = name, error = e.Message });
                }
            }

            return errors.ToArray();
        }

        /// <summary>A row of the account list (GetUserDataList).</summary>
        private class AccountRow
        {
            /// <summary>
            /// SqlQuery fills these properties by matching their names to the SELECT's column names
            /// and aliases, so a rename must be made on both sides.
            /// </summary>
            public string Guid { get; set; }
            public string AccountName { get; set; }
            public string GroupName { get; set; }
            public string ServerIp { get; set; }
            /// <summary>
            /// Nullable because the LEFT JOIN gives no port when the account has no storage server.
            /// </summary>
            public int? ServerPort { get; set; }
            public int Limit { get; set; }
            public int TypeId { get; set; }
            public bool Disabled { get; set; }
            public bool BackupEnabled { get; set; }
            public string ClientLastIP { get; set; }
            public string Notes { get; set; }
            public DateTime CreatedOn { get; set; }
        }
    }
}
