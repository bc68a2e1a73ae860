using System.Collections.Generic;

namespace Garmevan.StoragePlatform.AccountServer.Interfaces
{
    /// <summary>The data keys of backup accounts that their owners unlocked, kept for the process.</summary>
    public interface IASDataKeyManager
    {
        /// <summary>Keeps the account's data key, the account key that unlocks it and the storage server of the account.</summary>
        void SaveKeys(string storageServerGuid, string accountGuid, byte[] dataKey, byte[] accountDataKey);

        /// <summary>The account's data key for the account key: from the kept keys, else unlocked from the account's fixed key.</summary>
        bool TryGetDataKey(string storageServerGuid, string accountGuid, byte[] accountDataKey, out byte[] dataKey);

        /// <summary>The account's data key when it is kept.</summary>
        bool TryGetCachedDataKey(string accountGuid, out byte[] dataKey);

        /// <summary>Forgets the keys of the account.</summary>
        void ClearKey(string accountGuid);

        /// <summary>Forgets every key.</summary>
        void ClearKeys();

        /// <summary>The data keys kept, by account GUID.</summary>
        Dictionary<string, byte[]> GetAllKeys();
    }
}
