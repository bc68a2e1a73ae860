using System.Collections.Generic;

namespace Garmevan.StoragePlatform.Common
{
    /// <summary>
    /// <see cref="SPUtils.RemoveUserKeys"/> as an extension of a key dictionary.
    /// </summary>
    public static class KeyDictionaryExtensions
    {
        /// <summary>The keys held under an account GUID; those held under a user name are left out.</summary>
        public static Dictionary<string, byte[]> RemoveUserKeys(this Dictionary<string, byte[]> cachedKeys)
        {
            return SPUtils.RemoveUserKeys(cachedKeys);
        }
    }
}
