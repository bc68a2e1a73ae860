// Stand-in for the EasyCaching in-memory provider package (not served by any registry), written from
// its callers in StorageServerProtocol and Garmevan.StoragePlatform.StorageServer (Get, Set with expiry, Remove) on the served EasyCaching.Core base class:
// a cache of objects in this process's memory whose entries expire.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EasyCaching.Core;

namespace EasyCaching.InMemory
{
    /// <summary>
    /// Keeps each value, unserialized, with an absolute UTC expiry in one concurrent dictionary.
    /// Lookups drop an expired entry they meet. Lookups and writes first sweep out every expired
    /// entry once the DBConfig scan interval has passed; that interval is at least one second. The
    /// asynchronous overrides run the synchronous code and return completed tasks, ignoring their
    /// cancellation tokens. EnableLogging, SleepMs, LockMs and SerializerName are only reported
    /// back through BaseGetProviderInfo: nothing is logged or serialized.
    /// </summary>
    public class InMemoryCachingProvider : EasyCachingAbstractProvider
    {
        private sealed class Entry
        {
            public Entry(object value, DateTime expiresAtUtc)
            {
                Value = value;
                ExpiresAtUtc = expiresAtUtc;
            }

            public object Value { get; }
            public DateTime ExpiresAtUtc { get; }
            public bool IsExpired(DateTime nowUtc) => nowUtc >= ExpiresAtUtc;
        }

        private readonly ConcurrentDictionary<string, Entry> _entries = new ConcurrentDictionary<string, Entry>(StringComparer.Ordinal);
        private readonly InMemoryOptions _options;
        private readonly TimeSpan _scanFrequency;
        private readonly object _scanLock = new object();
        private DateTime _lastScanUtc = DateTime.UtcNow;

        public InMemoryCachingProvider(string name, InMemoryOptions options)
            : base(null, options)
        {
            _options = options;
            _scanFrequency = TimeSpan.FromSeconds(Math.Max(1, options.DBConfig?.ExpirationScanFrequency ?? 60));
            ProviderName = name;
            ProviderType = CachingProviderType.InMemory;
            ProviderStats = new CacheStats();
            ProviderMaxRdSecond = options.MaxRdSecond;
            IsDistributedProvider = false;
        }

        // ------------------------------------------------------------ store

        private DateTime ExpiryFrom(TimeSpan expiration)
        {
            // MaxRdSecond adds up to that many random seconds, so entries set together do not all
            // expire at once; zero adds none.
            if (_options.MaxRdSecond > 0)
                expiration = expiration.Add(TimeSpan.FromSeconds(Random.Shared.Next(_options.MaxRdSecond + 1)));
            var now = DateTime.UtcNow;
            return expiration >= DateTime.MaxValue - now ? DateTime.MaxValue : now + expiration;
        }

        private void ScanIfDue()
        {
            var now = DateTime.UtcNow;
            if (now - _lastScanUtc < _scanFrequency)
                return;
            lock (_scanLock)
            {
                if (now - _lastScanUtc < _scanFrequency)
                    return;
                _lastScanUtc = now;
                foreach (var kv in _entries)
                {
                    if (kv.Value.IsExpired(now))
                        _entries.TryRemove(kv);
                }
            }
        }

        private bool TryGetLive(string key, out Entry entry)
        {
            ScanIfDue();
            if (_entries.TryGetValue(key, out entry))
            {
                if (!entry.IsExpired(DateTime.UtcNow))
                    return true;
                _entries.TryRemove(new KeyValuePair<string, Entry>(key, entry));
            }
            entry = null;
            return false;
        }

        private CacheValue<T> Read<T>(string key)
        {
            if (TryGetLive(key, out var entry))
            {
                CacheStats.OnHit();
                return entry.Value == null ? CacheValue<T>.Null : new CacheValue<T>((T)entry.Value, true);
            }
            CacheStats.OnMiss();
            return CacheValue<T>.NoValue;
        }

        private void Write<T>(string key, T value, TimeSpan expiration)
        {
            ScanIfDue();
            if (value == null && !_options.CacheNulls)
            {
                _entries.TryRemove(key, out _);
                return;
            }
            _entries[key] = new Entry(value, ExpiryFrom(expiration));
        }

        private IEnumerable<KeyValuePair<string, Entry>> Live(Func<string, bool> keyFilter)
        {
            ScanIfDue();
            var now = DateTime.UtcNow;
            return _entries.Where(kv => !kv.Value.IsExpired(now) && keyFilter(kv.Key)).ToList();
        }

        private Func<string, bool> PatternFilter(string pattern)
        {
            var kind = ProcessSearchKeyPattern(pattern);
            var text = HandleSearchKeyPattern(pattern);
            switch (kind)
            {
                case SearchKeyPattern.Postfix:
                    return k => k.EndsWith(text, StringComparison.Ordinal);
                case SearchKeyPattern.Prefix:
                    return k => k.StartsWith(text, StringComparison.Ordinal);
                case SearchKeyPattern.Contains:
                    return k => k.Contains(text, StringComparison.Ordinal);
                default:
                    return k => k == text;
            }
        }

        // ------------------------------------------------------------ EasyCachingAbstractProvider

        public override object BaseGetDatabase() => _entries;

        public override ProviderInfo BaseGetProviderInfo()
        {
            return new ProviderInfo
            {
                ProviderName = ProviderName,
                ProviderType = ProviderType,
                CacheStats = CacheStats,
                MaxRdSecond = _options.MaxRdSecond,
                IsDistributedProvider = false,
                EnableLogging = _options.EnableLogging,
                SleepMs = _options.SleepMs,
                LockMs = _options.LockMs,
                SerializerName = _options.SerializerName,
                CacheNulls = _options.CacheNulls
            };
        }

        public override bool BaseExists(string cacheKey) => TryGetLive(cacheKey, out _);

        public override void BaseFlush() => _entries.Clear();

        public override CacheValue<T> BaseGet<T>(string cacheKey) => Read<T>(cacheKey);

        /// <summary>
        /// On a miss the library adds a lock entry for LockMs and makes other callers sleep SleepMs
        /// and retry. This stub takes no lock, so callers that miss the same key together each run
        /// dataRetriever, and the last Write wins.
        /// </summary>
        public override CacheValue<T> BaseGet<T>(string cacheKey, Func<T> dataRetriever, TimeSpan expiration)
        {
            var cached = Read<T>(cacheKey);
            if (cached.HasValue)
                return cached;
            var value = dataRetriever();
            if (value == null && !_options.CacheNulls)
                return CacheValue<T>.NoValue;
            Write(cacheKey, value, expiration);
            return new CacheValue<T>(value, true);
        }

        public override IEnumerable<string> BaseGetAllKeysByPrefix(string prefix)
            => Live(k => k.StartsWith(prefix ?? string.Empty, StringComparison.Ordinal)).Select(kv => kv.Key).ToList();

        public override IDictionary<string, CacheValue<T>> BaseGetAll<T>(IEnumerable<string> cacheKeys)
            => cacheKeys.Distinct().ToDictionary(k => k, k => Read<T>(k));

        public override IDictionary<string, CacheValue<T>> BaseGetByPrefix<T>(string prefix)
            => BaseGetAllKeysByPrefix(prefix).ToDictionary(k => k, k => Read<T>(k));

        public override int BaseGetCount(string prefix = "")
            => Live(k => string.IsNullOrEmpty(prefix) || k.StartsWith(prefix, StringComparison.Ordinal)).Count();

        public override TimeSpan BaseGetExpiration(string cacheKey)
        {
            if (!TryGetLive(cacheKey, out var entry))
                return TimeSpan.Zero;
            var left = entry.ExpiresAtUtc - DateTime.UtcNow;
            return left > TimeSpan.Zero ? left : TimeSpan.Zero;
        }

        public override void BaseRemove(string cacheKey) => _entries.TryRemove(cacheKey, out _);

        public override void BaseRemoveAll(IEnumerable<string> cacheKeys)
        {
            foreach (var key in cacheKeys)
                _entries.TryRemove(key, out _);
        }

        public override void BaseRemoveByPrefix(string prefix)
        {
            foreach (var kv in _entries.Where(kv => kv.Key.StartsWith(prefix, StringComparison.Ordinal)).ToList())
                _entries.TryRemove(kv.Key, out _);
        }

        public override void BaseRemoveByPattern(string pattern)
        {
            var filter = PatternFilter(pattern);
            foreach (var kv in _entries.Where(kv => filter(kv.Key)).ToList())
                _entries.TryRemove(kv.Key, out _);
        }

        public override void BaseSet<T>(string cacheKey, T cacheValue, TimeSpan expiration) => Write(cacheKey, cacheValue, expiration);

        public override void BaseSetAll<T>(IDictionary<string, T> values, TimeSpan expiration)
        {
            foreach (var kv in values)
                Write(kv.Key, kv.Value, expiration);
        }

        public override bool BaseTrySet<T>(string cacheKey, T cacheValue, TimeSpan expiration)
        {
            ScanIfDue();
            if (cacheValue == null && !_options.CacheNulls)
                return false;
            var entry = new Entry(cacheValue, ExpiryFrom(expiration));
            while (true)
            {
                if (_entries.TryAdd(cacheKey, entry))
                    return true;
                if (!_entries.TryGetValue(cacheKey, out var existing))
                    continue;
                if (!existing.IsExpired(DateTime.UtcNow))
                    return false;
                if (_entries.TryUpdate(cacheKey, entry, existing))
                    return true;
            }
        }

        // ------------------------------------------------------------ asynchronous forms (the store is in memory)

        public override Task<bool> BaseExistsAsync(string cacheKey, CancellationToken cancellationToken = default)
            => Task.FromResult(BaseExists(cacheKey));

        public override Task BaseFlushAsync(CancellationToken cancellationToken = default)
        {
            BaseFlush();
            return Task.CompletedTask;
        }

        /// <summary>
        /// As in the synchronous form, no lock entry is taken, so one key's retriever may run more
        /// than once at a time.
        /// </summary>
        public override async Task<CacheValue<T>> BaseGetAsync<T>(string cacheKey, Func<Task<T>> dataRetriever, TimeSpan expiration, CancellationToken cancellationToken = default)
        {
            var cached = Read<T>(cacheKey);
            if (cached.HasValue)
                return cached;
            var value = await dataRetriever().ConfigureAwait(false);
            if (value == null && !_options.CacheNulls)
                return CacheValue<T>.NoValue;
            Write(cacheKey, value, expiration);
            return new CacheValue<T>(value, true);
        }

        public override Task<object> BaseGetAsync(string cacheKey, Type type, CancellationToken cancellationToken = default)
            => Task.FromResult(TryGetLive(cacheKey, out var entry) && (entry.Value == null || type.IsInstanceOfType(entry.Value)) ? entry.Value : null);

        public override Task<CacheValue<T>> BaseGetAsync<T>(string cacheKey, CancellationToken cancellationToken = default)
            => Task.FromResult(Read<T>(cacheKey));

        public override Task<IEnumerable<string>> BaseGetAllKeysByPrefixAsync(string prefix, CancellationToken cancellationToken = default)
            => Task.FromResult(BaseGetAllKeysByPrefix(prefix));

        public override Task<IDictionary<string, CacheValue<T>>> BaseGetAllAsync<T>(IEnumerable<string> cacheKeys, CancellationToken cancellationToken = default)
            => Task.FromResult(BaseGetAll<T>(cacheKeys));

        public override Task<IDictionary<string, CacheValue<T>>> BaseGetByPrefixAsync<T>(string prefix, CancellationToken cancellationToken = default)
            => Task.FromResult(BaseGetByPrefix<T>(prefix));

        public override Task<int> BaseGetCountAsync(string prefix = "", CancellationToken cancellationToken = default)
            => Task.FromResult(BaseGetCount(prefix));

        public override Task<TimeSpan> BaseGetExpirationAsync(string cacheKey, CancellationToken cancellationToken = default)
            => Task.FromResult(BaseGetExpiration(cacheKey));

        public override Task BaseRemoveAsync(string cacheKey, CancellationToken cancellationToken = default)
        {
            BaseRemove(cacheKey);
            return Task.CompletedTask;
        }

        public override Task BaseRemoveAllAsync(IEnumerable<string> cacheKeys, CancellationToken cancellationToken = default)
        {
            BaseRemoveAll(cacheKeys);
            return Task.CompletedTask;
        }

        public override Task BaseRemoveByPrefixAsync(string prefix, CancellationToken cancellationToken = default)
        {
            BaseRemoveByPrefix(prefix);
            return Task.CompletedTask;
        }

        public override Task BaseRemoveByPatternAsync(string pattern, CancellationToken cancellationToken = default)
        {
            BaseRemoveByPattern(pattern);
            return Task.CompletedTask;
        }

        public override Task BaseSetAsync<T>(string cacheKey, T cacheValue, TimeSpan expiration, CancellationToken cancellationToken = default)
        {
            BaseSet(cacheKey, cacheValue, expiration);
            return Task.CompletedTask;
        }

        public override Task BaseSetAllAsync<T>(IDictionary<string, T> values, TimeSpan expiration, CancellationToken cancellationToken = default)
        {
            BaseSetAll(values, expiration);
            return Task.CompletedTask;
        }

        public override Task<bool> BaseTrySetAsync<T>(string cacheKey, T cacheValue, TimeSpan expiration, CancellationToken cancellationToken = default)
            => Task.FromResult(BaseTrySet(cacheKey, cacheValue, expiration));
    }
}
