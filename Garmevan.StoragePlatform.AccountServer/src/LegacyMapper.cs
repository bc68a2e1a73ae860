/*
 * Resolves the names that legacy callers give for groups, accounts and servers into database rows,
 * each lookup opening and disposing its own StoragePlatformEntities context. Group ids and server
 * identities are kept in case-insensitive concurrent dictionaries keyed by the string the caller
 * passed, and account identities by account id. The two-argument account lookups go through
 * GetGroupId first, so they share and fill the group cache. Entries stay until ClearAccountCache,
 * ClearGroupCache or ClearServerCache runs; ClearCache empties accounts and groups but leaves the
 * servers. Lookups that find nothing return null and are not cached, so they query again on the
 * next call.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.AccountServer.Params;
using Garmevan.StoragePlatform.Common.Enums;

namespace Garmevan.StoragePlatform.AccountServer
{
    /// <summary>
    /// Maps legacy names of groups, accounts and servers to database ids. One instance serves the process
    /// (<see cref="Instance"/>); each lookup opens its own context. Groups, accounts by id and servers are cached
    /// until the matching Clear method runs.
    /// </summary>
    public class LegacyMapper : ILegacyMapper
    {
        /// <summary>
        /// Lazy builds the single mapper on the first read of Instance, thread-safely in its
        /// default mode, so every caller shares the same caches.
        /// </summary>
        private static readonly Lazy<LegacyMapper> instance = new Lazy<LegacyMapper>(() => new LegacyMapper());

        /// <summary>
        /// Account identities by id; only GetCachedAccountIdentity reads and fills it, while the
        /// GUID and name lookups always query the database.
        /// </summary>
        private readonly ConcurrentDictionary<int, AccountIdentity> accounts = new ConcurrentDictionary<int, AccountIdentity>();
        /// <summary>
        /// Group id by the exact string a caller gave (id, GUID or name), compared ignoring case,
        /// so "5" and the name of group 5 are two separate entries holding the same id.
        /// </summary>
        private readonly ConcurrentDictionary<string, int> groupIds = new ConcurrentDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Server identities under a prefixed key, "guid:" plus the GUID or "ip:" plus "ip:port",
        /// so the two kinds of lookup never share an entry.
        /// </summary>
        private readonly ConcurrentDictionary<string, ServerIdentity> servers = new ConcurrentDictionary<string, ServerIdentity>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The mapper of this process.</summary>
        public static LegacyMapper Instance => instance.Value;

        /// <inheritdoc />
        public int RootGroupId
        {
            get
            {
                using (var db = new StoragePlatformEntities())
                {
                    // Of the undeleted groups without a parent the lowest id wins; First throws
                    // InvalidOperationException when there is none, and nothing is cached, so each
                    // read runs the query.
                    return db.BackupGroup.Where(g => g.ParentId == null && !g.Deleted).OrderBy(g => g.Id).Select(g => g.Id).First();
                }
            }
        }

        /// <inheritdoc />
        public int? GetGroupId(string group)
        {
            // Null or empty input returns null before the cache is touched, since a dictionary key
            // can't be null.
            if (string.IsNullOrEmpty(group))
            {
                return null;
            }

            // A hit skips the database, so a group deleted after it was cached still resolves
            // until ClearGroupCache runs.
            if (groupIds.TryGetValue(group, out var cached))
            {
                return cached;
            }

            using (var db = new StoragePlatformEntities())
            {
                var groups = db.BackupGroup.Where(g => !g.Deleted);
                int? id;
                // NumberStyles.None accepts digits only, so "12" is taken as an id, while " 12",
                // "-3", "+1" or a digit string too large for int fall through to the GUID and name
                // checks; a group whose name is only digits is never found by name.
                if (int.TryParse(group, NumberStyles.None, CultureInfo.InvariantCulture, out var groupId))
                {
                    id = groups.Where(g => g.Id == groupId).Select(g => (int?)g.Id).FirstOrDefault();
                }
                else if (Guid.TryParse(group, out var groupGuid))
                {
                    id = groups.Where(g => g.GroupGuid == groupGuid).Select(g => (int?)g.Id).FirstOrDefault();
                }
                else
                {
                    // Names need not be unique here: of several undeleted groups with the same
                    // name, the lowest id is taken.
                    id = groups.Where(g => g.Name == group).OrderBy(g => g.Id).Select(g => (int?)g.Id).FirstOrDefault();
                }

                // Only hits are cached, so a group created after a miss is found on the next call.
                if (id.HasValue)
                {
                    groupIds[group] = id.Value;
                }

                return id;
            }
        }

        /// <inheritdoc />
        public int GetValidGroupId(string group)
        {
            // Null, empty and unknown groups all end in ArgumentException, with the raw input in
            // the message.
            return GetGroupId(group) ?? throw new ArgumentException("The group " + group + " does not exist");
        }

        /// <inheritdoc />
        public int[] GetGroupIds(IEnumerable<string> groups)
        {
            // The first unknown group throws out of ToArray, so no partial array is returned.
            return groups.Select(GetValidGroupId).ToArray();
        }

        /// <inheritdoc />
        public string GetGroupName(int groupId)
        {
            using (var db = new StoragePlatformEntities())
            {
                // Reads by id without the Deleted filter that GetGroupId applies, so a deleted
                // group's name is still returned.
                return db.BackupGroup.Where(g => g.Id == groupId).Select(g => g.Name).FirstOrDefault();
            }
        }

        /// <inheritdoc />
        public string GetGroupCert(int groupId)
        {
            using (var db = new StoragePlatformEntities())
            {
                // The walk starts at the parent, so the group's own Cert is never read; a missing
                // group or a root group gives null at once.
                var parentId = db.BackupGroup.Where(g => g.Id == groupId).Select(g => g.ParentId).FirstOrDefault();
                // One query per level until a parent with a non-empty Cert: group 7 with parent 3
                // (no cert) whose parent 1 has cert "X" returns "X".
                while (parentId.HasValue)
                {
                    var id = parentId.Value;
                    var parent = db.BackupGroup.Where(g => g.Id == id).Select(g => new { g.ParentId, g.Cert }).FirstOrDefault();
                    // A parent id that matches no row ends the walk with null.
                    if (parent == null)
                    {
                        return null;
                    }

                    if (!string.IsNullOrEmpty(parent.Cert))
                    {
                        return parent.Cert;
                    }

                    parentId = parent.ParentId;
                }

                return null;
            }
        }

        /// <inheritdoc />
        public string GetAccountGuid(string groupName, string accountName)
        {
            return FindAccount(groupName, accountName)?.Guid;
        }

        /// <inheritdoc />
        public int? GetAccountId(string accountGuid)
        {
            return FindAccount(accountGuid)?.Id;
        }

        /// <inheritdoc />
        public int? GetAccountId(string groupName, string accountName)
        {
            return FindAccount(groupName, accountName)?.Id;
        }

        /// <inheritdoc />
        public int? GetAccountGroupId(string accountGuid)
        {
            // A missing account makes the GroupId null, which ?? turns into -1, so this never
            // returns null.
            return FindAccount(accountGuid)?.GroupId ?? -1;
        }

        /// <inheritdoc />
        public string GetFullAccountName(string accountGuid)
        {
            var account = FindAccount(accountGuid);
            // GetGroupName gives null for a group it can't find, and concatenation then yields
            // "/account".
            return account == null ? null : GetGroupName(account.GroupId) + "/" + account.AccountName;
        }

        /// <inheritdoc />
        public AccountParam GetAccountParams(string account)
        {
            if (string.IsNullOrEmpty(account))
            {
                return null;
            }

            // The last slash splits, so "a/b/c" means group "a/b" and account "c"; without a slash
            // the whole string is taken as an account GUID.
            var separator = account.LastIndexOf('/');
            var identity = separator < 0 ? FindAccount(account) : FindAccount(account.Substring(0, separator), account.Substring(separator + 1));
            if (identity == null)
            {
                return null;
            }

            using (var db = new StoragePlatformEntities())
            {
                // Inner join: an account whose BackupServerId matches no server gives null here,
                // and the result then has no ServerId, a null ServerIp and ServerPort 0 rather
                // than failing.
                var server = (from a in db.BackupAccount
                              join s in db.BackupServer on a.BackupServerId equals s.Id
                              where a.Id == identity.Id
                              select new { s.Id, s.IP, s.Port }).FirstOrDefault();
                return new AccountParam
                {
                    Id = identity.Id,
                    Guid = identity.Guid,
                    AccountName = identity.AccountName,
                    GroupId = identity.GroupId,
                    ServerId = server?.Id,
                    ServerIp = server?.IP,
                    ServerPort = server?.Port ?? 0,
                };
            }
        }

        /// <inheritdoc />
        public List<AccountParam> GetAccountParams(IEnumerable<string> accounts)
        {
            // ToList runs the lookups at once, and the first missing account throws
            // ArgumentException naming that entry.
            return accounts.Select(a => GetAccountParams(a) ?? throw new ArgumentException("The account " + a + " does not exist")).ToList();
        }

        /// <inheritdoc />
        public AccountIdentity GetCachedAccountIdentity(int accountId)
        {
            // A hit skips the database, so an account deleted after it was cached is still
            // returned until ClearAccountCache runs.
            if (accounts.TryGetValue(accountId, out var cached))
            {
                return cached;
            }

            using (var db = new StoragePlatformEntities())
            {
                var identity = db.BackupAccount.Where(a => a.Id == accountId && !a.Deleted)
                    .Select(a => new AccountIdentity { Id = a.Id, Guid = a.Guid, AccountName = a.AccountName, GroupId = a.BackupGroupId })
                    .FirstOrDefault();
                // Missing or deleted accounts aren't cached, so each such call queries again.
                if (identity != null)
                {
                    accounts[accountId] = identity;
                }

                return identity;
            }
        }

        /// <inheritdoc />
        public int GetServerId(string ip, int port)
        {
            // Unlike the typed overload this matches any server type, and goes through
            // GetServerByIpAndPort, which loads the whole row.
            return GetServerByIpAndPort(ip, port)?.Id ?? throw new ApplicationException("The server " + ip + ":" + port + " does not exist");
        }

        /// <inheritdoc />
        public int GetServerId(string ip, int port, PresetServerType type)
        {
            using (var db = new StoragePlatformEntities())
            {
                var typeId = (int)type;
                // The cast to int? lets FirstOrDefault give null rather than 0 when no undeleted
                // server of that type has the address.
                var id = db.BackupServer.Where(s => s.IP == ip && s.Port == port && s.ServerTypeId == typeId && !s.Deleted)
                    .Select(s => (int?)s.Id).FirstOrDefault();
                return id ?? throw new ApplicationException("The server " + ip + ":" + port + " does not exist");
            }
        }

        /// <inheritdoc />
        public IBackupServer GetServerByIpAndPort(string ip, int port)
        {
            using (var db = new StoragePlatformEntities())
            {
                // AsNoTracking returns an entity not attached to the context, which is disposed on
                // return; with no ordering, any matching undeleted row may come first.
                return db.BackupServer.AsNoTracking().FirstOrDefault(s => s.IP == ip && s.Port == port && !s.Deleted);
            }
        }

        /// <inheritdoc />
        public ServerIdentity GetServerIdentityByGuid(string serverGuid)
        {
            // The prefixed key keeps GUID entries apart from "ip:" entries; a miss, which is not
            // cached, becomes EntryNotFoundException with the resource message.
            return GetServerIdentity("guid:" + serverGuid, s => s.ServerGuid == serverGuid)
                ?? throw new Garmevan.StoragePlatform.Common.EntryNotFoundException(Renvinex.Utilities.Strings.Formatting.FormatWith(Properties.Resources.The_server_x_does_not_exist, "GUID " + serverGuid));
        }

        /// <inheritdoc />
        public ServerIdentity GetServerIdentityByIpPort(string ipPort)
        {
            // The last colon splits, so the port is whatever follows it; a null string gives -1
            // and so null.
            var separator = ipPort?.LastIndexOf(':') ?? -1;
            // The port must be plain digits that fit in int: "srv:443" gives ip "srv" and port
            // 443, while "srv:" or "srv:+1" give null.
            if (separator < 0 || !int.TryParse(ipPort.Substring(separator + 1), NumberStyles.None, CultureInfo.InvariantCulture, out var port))
            {
                return null;
            }

            var ip = ipPort.Substring(0, separator);
            // The key is the string as given, so "srv:443" and "SRV:443" share one entry through
            // the case-insensitive comparer.
            return GetServerIdentity("ip:" + ipPort, s => s.IP == ip && s.Port == port);
        }

        /// <inheritdoc />
        public IEnumerable<string> GetAccountServers()
        {
            using (var db = new StoragePlatformEntities())
            {
                var typeId = (int)PresetServerType.SlaveAccountServer;
                // Name and port are fetched first and joined after ToList, so the InvariantCulture
                // formatting runs in .NET rather than in the query; the list is sorted by server
                // name.
                return db.BackupServer.Where(s => s.ServerTypeId == typeId && !s.Deleted).OrderBy(s => s.ServerName)
                    .Select(s => new { s.ServerName, s.Port }).ToList()
                    .Select(s => s.ServerName + ":" + s.Port.ToString(CultureInfo.InvariantCulture)).ToList();
            }
        }

        /// <inheritdoc />
        public void ClearCache()
        {
            // The server cache is left alone; only ClearServerCache empties it.
            ClearAccountCache();
            ClearGroupCache();
        }

        /// <inheritdoc />
        public void ClearAccountCache()
        {
            accounts.Clear();
        }

        /// <inheritdoc />
        public void ClearGroupCache()
        {
            groupIds.Clear();
        }

        /// <inheritdoc />
        public void ClearServerCache()
        {
            servers.Clear();
        }

        /// <summary>
        /// Shared by both server lookups: the key picks the cache entry, the predicate the query,
        /// and the Deleted filter is applied before the caller's predicate.
        /// </summary>
        private ServerIdentity GetServerIdentity(string key, System.Linq.Expressions.Expression<Func<BackupServers, bool>> predicate)
        {
            if (servers.TryGetValue(key, out var cached))
            {
                return cached;
            }

            using (var db = new StoragePlatformEntities())
            {
                // Only the columns the identity needs are selected; with no ordering, any matching
                // row may be the one taken.
                var server = db.BackupServer.Where(s => !s.Deleted).Where(predicate)
                    .Select(s => new { s.Id, s.ServerGuid, s.IP, s.Port, s.ServerTypeId, s.StoragePoolId }).FirstOrDefault();
                if (server == null)
                {
                    return null;
                }

                // IpPort is rebuilt from the row as "IP:port", so it can differ in case or form
                // from the key that found it.
                var identity = new ServerIdentity
                {
                    Id = server.Id,
                    Guid = server.ServerGuid,
                    IpPort = server.IP + ":" + server.Port.ToString(CultureInfo.InvariantCulture),
                    ServerTypeId = server.ServerTypeId,
                    PoolId = server.StoragePoolId,
                };
                // An indexer write, so two threads that miss at once both query and the later
                // write stays.
                servers[key] = identity;
                return identity;
            }
        }

        /// <summary>
        /// Static and uncached: each call queries undeleted accounts by exact GUID, and null or
        /// empty gives null.
        /// </summary>
        private static AccountIdentity FindAccount(string accountGuid)
        {
            if (string.IsNullOrEmpty(accountGuid))
            {
                return null;
            }

            using (var db = new StoragePlatformEntities())
            {
                return db.BackupAccount.Where(a => a.Guid == accountGuid && !a.Deleted)
                    .Select(a => new AccountIdentity { Id = a.Id, Guid = a.Guid, AccountName = a.AccountName, GroupId = a.BackupGroupId })
                    .FirstOrDefault();
            }
        }

        private AccountIdentity FindAccount(string groupName, string accountName)
        {
            // The group may be an id, GUID or name, resolved and cached by GetGroupId; an unknown
            // group or an empty account name gives null.
            var groupId = GetGroupId(groupName);
            if (!groupId.HasValue || string.IsNullOrEmpty(accountName))
            {
                return null;
            }

            using (var db = new StoragePlatformEntities())
            {
                // The first undeleted account with that name in the resolved group is taken.
                return db.BackupAccount.Where(a => a.BackupGroupId == groupId.Value && a.AccountName == accountName && !a.Deleted)
                    .Select(a => new AccountIdentity { Id = a.Id, Guid = a.Guid, AccountName = a.AccountName, GroupId = a.BackupGroupId })
                    .FirstOrDefault();
            }
        }
    }
}
