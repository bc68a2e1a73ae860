/*
 * Reads and writes account settings for the console: backup analyses, the settings of one or many
 * accounts, per-setting updates of one account by id, settings pushed to storage servers, and
 * requests to move accounts between them. Names are resolved with Find, and the list results drop
 * names that are not found. Database changes go through Change, which skips equal values and
 * otherwise sets, saves and audits one field. FillSettings copies the stored fields into the
 * result types. Settings pushed to storage servers and move requests go through ISSAccountService
 * proxies and are not written to the database here.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using CookComputing.XmlRpc;

using Garmevan.StoragePlatform.AccountServer.DataAccess;
using Garmevan.StoragePlatform.AccountServer.DataContract;
using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.AccountServer.Params;
using Garmevan.StoragePlatform.Comm.Sys.Accounts;
using Garmevan.StoragePlatform.Common;

namespace Garmevan.StoragePlatform.AccountServer
{
    /// <summary>
    /// The account settings that the XML-RPC service of the console reads and writes: those the database keeps
    /// (limit, type, disabled, backupEnabled, autoUpdate, notes), those sent to the storage servers (UpdateAccountsSettings,
    /// one "name=value" line each), the backup analyses, and the move of accounts to another storage server.
    /// </summary>
    public partial class AccountManager
    {
        /// <inheritdoc />
        public BackupAnalysis[] GetBackupAnalysis()
        {
            using (var db = new StoragePlatformEntities())
            {
                // There is one element per analysis item: an analysis with three items yields
                // three elements with the same account and time. Elements are ordered by analysis
                // time, and there is neither an account filter nor a Deleted filter.
                return (from i in db.BackupAnalysisInfo
                        join a in db.BackupAnalysis on i.AnalysisId equals a.Id
                        join b in db.BackupAccount on a.BackupAccountId equals b.Id
                        orderby a.LogDateTime
                        select new { b.Guid, b.AccountName, a.LogDateTime, i.Name, i.Value }).ToList()
                    .Select(x => new BackupAnalysis { accountGuid = x.Guid, accountName = x.AccountName, logDateTime = x.LogDateTime, name = x.Name, value = x.Value })
                    .ToArray();
            }
        }

        /// <inheritdoc />
        public AccountSettings GetUserSettings(int groupId, string userName)
        {
            // Unlike the list calls, a missing account throws.
            var account = Find(groupId, userName) ?? throw new ArgumentException("There is no account " + userName);
            return FillSettings(new AccountSettings(), account);
        }

        /// <inheritdoc />
        public AccountSettingsEx[] GetUserSettingsEx(int groupId, string[] userNames)
        {
            using (var db = new StoragePlatformEntities())
            {
                return userNames.Select(n => Find(groupId, n)).Where(a => a != null).Select(a =>
                {
                    var settings = FillSettings(new AccountSettingsEx(), a);
                    // The licence numbers of the plugins linked to the account; an account with
                    // none gets an empty array.
                    settings.plugins = (from ap in db.BackupAccountPlugin
                                        join p in db.Plugin on ap.PluginId equals p.Id
                                        where ap.BackupAccountId == a.Id
                                        select p.LicenceNr).ToArray();
                    return settings;
                }).ToArray();
            }
        }

        /// <inheritdoc />
        public void UpdateUserSettings(int? accountId, XmlRpcStruct settings)
        {
            // A missing row comes back as IsNew, so a null id, an unknown id and a deleted account
            // all throw.
            var account = accountId.HasValue ? new BackupAccount(accountId.Value) : null;
            if (account == null || account.IsNew || account.Deleted)
            {
                throw new ArgumentException("There is no account " + accountId);
            }

            // Each key is applied and saved separately, so a bad value or an unknown key throws
            // only after the keys already handled have been stored and audited. Keys match
            // regardless of case. Values are turned into invariant text and parsed again: the
            // integer 50 becomes "50" and then 50, and true becomes "True", which bool.Parse
            // accepts.
            foreach (var setting in settings)
            {
                var value = Convert.ToString(setting.Value, CultureInfo.InvariantCulture);
                switch (setting.Key.ToLowerInvariant())
                {
                    case "limit":
                        Change(account, "Limit", account.Limit, int.Parse(value, CultureInfo.InvariantCulture), v => account.Limit = v);
                        break;
                    case "type":
                        Change(account, "TypeId", account.TypeId, int.Parse(value, CultureInfo.InvariantCulture), v => account.TypeId = v);
                        break;
                    case "disabled":
                        Change(account, "Disabled", account.Disabled, bool.Parse(value), v => account.Disabled = v);
                        break;
                    case "backupenabled":
                        Change(account, "BackupEnabled", account.BackupEnabled, bool.Parse(value), v => account.BackupEnabled = v);
                        break;
                    case "autoupdate":
                        Change(account, "AutoUpdate", account.AutoUpdate, int.Parse(value, CultureInfo.InvariantCulture), v => account.AutoUpdate = v);
                        break;
                    case "notes":
                        Change(account, "Notes", account.Notes, value, v => account.Notes = v);
                        break;
                    default:
                        throw new ArgumentException("The setting " + setting.Key + " cannot be changed");
                }
            }
        }

        /// <inheritdoc />
        public LegacyAccountSettings[] GetUsersSettings(int groupId, string[] userNames, string[] fields)
        {
            return userNames.Select(n => Find(groupId, n)).Where(a => a != null).Select(a =>
            {
                // The lookup ignores case, so a requested field "limit" finds "Limit", and the
                // reply keeps the caller's spelling as the key. Null notes become empty text, so
                // no value in the struct is null.
                var all = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                {
                    { "AccountGuid", a.Guid }, { "Limit", a.Limit }, { "Type", a.TypeId }, { "Disabled", a.Disabled },
                    { "BackupEnabled", a.BackupEnabled }, { "AutoUpdate", a.AutoUpdate }, { "Notes", a.Notes ?? string.Empty }
                };
                var settings = new XmlRpcStruct();
                // Null or empty fields means all seven, and unknown field names are skipped
                // without error.
                foreach (var field in fields == null || fields.Length == 0 ? all.Keys.ToArray() : fields)
                {
                    if (all.TryGetValue(field, out var value))
                    {
                        settings[field] = value;
                    }
                }

                return new LegacyAccountSettings { userName = a.AccountName, settings = settings };
            }).ToArray();
        }

        /// <inheritdoc />
        public void UpdateUsersSettings(int groupId, string[] userNames, LegacyAccountSettings settings)
        {
            // The same lines go to every account: {Limit: 10} gives the line "Limit=10".
            var lines = settings.settings.Select(s => s.Key + "=" + Convert.ToString(s.Value, CultureInfo.InvariantCulture)).ToList();
            // Only accounts that were found and have a storage server are kept. They are grouped
            // by server id, so each server gets one call for all of its accounts.
            var byServer = userNames.Select(n => Find(groupId, n)).Where(a => a != null && a.BackupServerId.HasValue).GroupBy(a => a.BackupServerId.Value);
            using (var db = new StoragePlatformEntities())
            {
                foreach (var accounts in byServer)
                {
                    // First throws when an account points to a server id that has no row.
                    var server = db.BackupServer.First(s => s.Id == accounts.Key);
                    // Each entry is the account's AccountGuid line followed by the shared lines,
                    // joined by newlines, e.g. "AccountGuid=<guid>\nLimit=10".
                    var accountLines = accounts.Select(a => string.Join("\n", new[] { "AccountGuid=" + a.Guid }.Concat(lines))).ToArray();
                    using (var proxy = SPProxyFactory.Instance.GetProxy<ISSAccountService>(server.IP, server.Port, "admin", ASGlobals.GetAdminPassword(server.IP, server.Port)))
                    {
                        proxy.UpdateAccountsSettings(accountLines);
                    }
                }
            }
        }

        /// <inheritdoc />
        public void MoveAccountsToStorageServer(ServerParam server, List<AccountParam> accounts, string userName)
        {
            foreach (var account in accounts)
            {
                // The move is requested from the account's current storage server, so an account
                // without one stops the loop. Requests already sent for earlier accounts stand.
                if (string.IsNullOrEmpty(account.ServerIp))
                {
                    throw new ArgumentException("The account " + account.AccountName + " has no storage server to move from");
                }

                using (var proxy = SPProxyFactory.Instance.GetProxy<ISSAccountService>(account.ServerIp, account.ServerPort, "admin", ASGlobals.GetAdminPassword(account.ServerIp, account.ServerPort)))
                {
                    proxy.MoveAccount(server.IpPort, account.Guid);
                }

                // userName is used only for this log line, which is written once the move call has
                // returned.
                logger.Info("{0} asked to move the account {1} from {2}:{3} to {4}", userName, account.AccountName, account.ServerIp, account.ServerPort, server.IpPort);
            }
        }

        /// <summary>
        /// Generic, so that AccountSettingsEx is filled the same way and returned as its own type.
        /// storageServer stays unset when there is no server id and is null when that server row is
        /// missing; the lookup opens its own context.
        /// </summary>
        private static T FillSettings<T>(T settings, BackupAccount account) where T : AccountSettings
        {
            settings.accountGuid = account.Guid;
            settings.accountName = account.AccountName;
            settings.limit = account.Limit;
            settings.type = account.TypeId;
            settings.disabled = account.Disabled;
            settings.backupEnabled = account.BackupEnabled;
            settings.autoUpdate = account.AutoUpdate;
            settings.notes = account.Notes;
            if (account.BackupServerId.HasValue)
            {
                using (var db = new StoragePlatformEntities())
                {
                    var server = db.BackupServer.FirstOrDefault(s => s.Id == account.BackupServerId.Value);
                    settings.storageServer = server == null ? null : server.IP + ":" + server.Port.ToString(CultureInfo.InvariantCulture);
                }
            }

            return settings;
        }

        /// <summary>
        /// Equals(object, object) compares the boxed values and handles null, so an unchanged
        /// value, such as Limit 100 set to 100, is neither saved nor audited.
        /// </summary>
        private static void Change<T>(BackupAccount account, string action, T oldValue, T newValue, Action<T> set)
        {
            if (Equals(oldValue, newValue))
            {
                return;
            }

            set(newValue);
            Save(account, action, oldValue, newValue);
        }
    }
}
