using System.Collections.Generic;
using System.Linq;
using Garmevan.StoragePlatform.StorageServer.Interface;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.StorageServer
{
    /// <summary>
    /// Holds the unlocked data keys of the accounts (by account GUID) and the user keys (by the hex
    /// SHA1 of the account GUID), and hands them to the mirror and the account server.
    /// </summary>
    public class SSDataKeyManager
    {
        private readonly IAccountManager accountManager;

        public SSDataKeyManager(IAccountManager accountManager)
        {
            this.accountManager = accountManager;
        }

        /// <summary>Gets the cache of unlocked keys.</summary>
        public SecureCache<string> DataKeyCache { get; } = new SecureCache<string>();

        /// <summary>Adds or replaces the given keys.</summary>
        public void SetKeys(Dictionary<string, byte[]> keys)
        {
            foreach (KeyValuePair<string, byte[]> key in keys)
            {
                DataKeyCache[key.Key] = key.Value;
            }
        }

        /// <summary>
        /// The cached keys that the user may have: all of them for admin, those of the accounts the
        /// user mirrors to this server for a mirror user.
        /// </summary>
        public Dictionary<string, byte[]> GetKeys(string userName)
        {
            Dictionary<string, byte[]> all = DataKeyCache.ToDictionary(pair => pair.Key, pair => pair.Value);
            if (userName.SameText("admin"))
            {
                return all;
            }

            var result = new Dictionary<string, byte[]>();
            foreach (string accountGuid in accountManager.GetAccountGuidsMirroredByMirrorUser(userName))
            {
                if (all.TryGetValue(accountGuid, out byte[] key))
                {
                    result[accountGuid] = key;
                }
            }

            return result;
        }
    }
}
