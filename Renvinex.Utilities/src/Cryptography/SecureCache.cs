using System;
using Renvinex.Utilities.Collections;

namespace Renvinex.Utilities.Cryptography
{
    /// <summary>
    /// A keyed dictionary that protects the memory for the values.
    /// </summary>
    /// <typeparam name="TKey">The key type for this cache.</typeparam>
    public class SecureCache<TKey> : ThreadSafeDictionary<TKey, byte[]>
    {
        /// <inheritdoc/>
        public override byte[] this[TKey key]
        {
            set
            {
                // Protect data so it can be unisolated later
                base[key] = value.Protect();
            }

            get
            {
                byte[] data = base[key];

                // Copy the memory so it's not protected in place
                var newData = new byte[data.Length];

                Buffer.BlockCopy(data, 0, newData, 0, data.Length);

                return newData.Unprotect();
            }
        }

        /// <inheritdoc/>
        public override void Add(TKey key, byte[] value)
        {
            // Protect data so it can be unisolated later
            base.Add(key, value.Protect());
        }

        /// <inheritdoc/>
        public override bool TryGetValue(TKey key, out byte[] value)
        {
            if (base.TryGetValue(key, out byte[] data))
            {
                // Copy the memory so it's not protected in place
                var newData = new byte[data.Length];

                Buffer.BlockCopy(data, 0, newData, 0, data.Length);

                value = newData.Unprotect();

                return true;
            }

            value = null;

            return false;
        }
    }
}
