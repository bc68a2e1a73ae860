/*
 * Caches each backup account's data key in memory, keyed by account GUID. TryGetDataKey is the
 * main path: it serves a cached key only when the caller's account key matches the one saved with
 * it. Otherwise it reads the account's fixed key from the database, unlocks the data key with the
 * caller's account key through SPUtils.TryGetDataKey, and caches the result through SaveKeys. The
 * other methods read the cache or clear it without touching the database.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.Common;

using NLog;

namespace Garmevan.StoragePlatform.AccountServer
{
    /// <summary>
    /// Keeps the data keys of backup accounts for the process (one instance, registered as a singleton). A key is
    /// handed out only for the account key that unlocks it; an account whose key is not kept is unlocked from the
    /// fixed key stored with it (BackupAccount.FixedKey).
    /// </summary>
    public class ASDataKeyManager : IASDataKeyManager
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Keys ignore case, so "ABC" and "abc" name one entry; the concurrent dictionary lets
        /// several threads read and write it at once.
        /// </summary>
        private readonly ConcurrentDictionary<string, Entry> keys = new ConcurrentDictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);

        /// <inheritdoc />
        public void SaveKeys(string storageServerGuid, string accountGuid, byte[] dataKey, byte[] accountDataKey)
        {
            // The indexer replaces any entry already there, so the last save wins; an entry saved
            // with a null account key never matches the cached check in TryGetDataKey.
            keys[accountGuid] = new Entry(storageServerGuid, dataKey, accountDataKey);
        }

        /// <inheritdoc />
        public bool TryGetDataKey(string storageServerGuid, string accountGuid, byte[] accountDataKey, out byte[] dataKey)
        {
            dataKey = null;
            // Without an account GUID or an account key nothing can be checked, so the cache and
            // the database are both left alone.
            if (string.IsNullOrEmpty(accountGuid) || accountDataKey == null)
            {
                return false;
            }

            // FixedTimeEquals takes a time that does not depend on where the arrays differ. A
            // mismatch does not fail the call: it falls through to the database, so a new account
            // key is checked against the fixed key again.
            if (keys.TryGetValue(accountGuid, out var entry) && entry.AccountDataKey != null && CryptographicOperations.FixedTimeEquals(entry.AccountDataKey, accountDataKey))
            {
                dataKey = entry.DataKey;
                return true;
            }

            string fixedKey, serverGuid;
            using (var db = new StoragePlatformEntities())
            {
                // Deleted accounts are not matched, so their keys cannot be unlocked by this path.
                var account = db.BackupAccountInfo.Where(a => a.Guid == accountGuid && !a.Deleted).Select(a => new { a.Id, a.StorageServerGuid }).FirstOrDefault();
                if (account == null)
                {
                    return false;
                }

                // A storage server GUID given by the caller wins; null falls back to the account's
                // own.
                serverGuid = storageServerGuid ?? account.StorageServerGuid;
                fixedKey = db.Database.SqlQuery<string>("SELECT FixedKey FROM BackupAccount WHERE Id = @p0", account.Id).FirstOrDefault();
            }

            if (!SPUtils.TryGetDataKey(fixedKey, accountGuid, accountDataKey, out dataKey, out _))
            {
                logger.Debug("The account key of {0} does not unlock its data key", accountGuid);
                // The out value is reset because the failed call may have left something in it.
                dataKey = null;
                return false;
            }

            // Caching the unlocked key lets the next call with the same account key return from
            // the check above without a query.
            SaveKeys(serverGuid, accountGuid, dataKey, accountDataKey);
            return true;
        }

        /// <inheritdoc />
        public bool TryGetCachedDataKey(string accountGuid, out byte[] dataKey)
        {
            dataKey = null;
            // The null check comes first because ConcurrentDictionary throws on a null key. This
            // lookup does not compare account keys.
            if (accountGuid == null || !keys.TryGetValue(accountGuid, out var entry))
            {
                return false;
            }

            dataKey = entry.DataKey;
            return true;
        }

        /// <inheritdoc />
        public void ClearKey(string accountGuid)
        {
            keys.TryRemove(accountGuid, out _);
        }

        /// <inheritdoc />
        public void ClearKeys()
        {
            keys.Clear();
        }

        /// <inheritdoc />
        public Dictionary<string, byte[]> GetAllKeys()
        {
            // The copy is a snapshot with the same case rule; the byte arrays in it are the cached
            // ones, not copies.
            return keys.ToDictionary(k => k.Key, k => k.Value.DataKey, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Entries are immutable; a change replaces the whole entry through SaveKeys.
        /// </summary>
        private sealed class Entry
        {
            public Entry(string storageServerGuid, byte[] dataKey, byte[] accountDataKey)
            {
                StorageServerGuid = storageServerGuid;
                DataKey = dataKey;
                AccountDataKey = accountDataKey;
            }

            public string StorageServerGuid { get; }

            public byte[] DataKey { get; }

            public byte[] AccountDataKey { get; }
        }
    }
}
