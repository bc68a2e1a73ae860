using System;
using System.IO;
using System.Security.Cryptography;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Streams;

namespace Renvinex.Utilities.Cryptography
{
    /// <summary>
    /// Stores a table of keys used to encrypt the data at rest with a master key.
    /// </summary>
    public sealed class KeyTable
    {
        private byte[] key;
        private byte[][] storedTableKeys;
        private byte[] tableData;

        /// <summary>
        /// Creates an empty key table.
        /// </summary>
        public KeyTable()
        {
        }

        /// <summary>
        /// Initialises the table from a plain-text key.
        /// </summary>
        /// <param name="key">The 256-bit key to set.</param>
        public KeyTable(byte[] key)
        {
            Key = key.ToAesKey(256);
        }

        /// <summary>
        /// Loads a table from a stream.
        /// </summary>
        /// <param name="stream">The stream that contains the table.</param>
        /// <param name="tableKeys">A sequence of table keys in bytes to decrypt the keys in this list.</param>
        public KeyTable(Stream stream, params byte[][] tableKeys)
        {
            LoadFromStream(stream, tableKeys);
        }

        /// <summary>
        /// Gets a value indicating whether the table is empty.
        /// </summary>
        /// <returns>
        /// <see langword="true"/> if the table is empty.
        /// </returns>
        public bool IsEmpty
        {
            get
            {
                return tableData == null || tableData[0] == 0;
            }
        }

        private byte[] IV
        {
            get
            {
                return tableData.Range(33, 16);
            }
        }

        /// <summary>
        /// Gets the total number of keys stored in the table.
        /// </summary>
        public int Count
        {
            get
            {
                if (tableData == null)
                {
                    return 0;
                }

                return tableData[0];
            }
        }

        /// <summary>
        /// Gets the key stored in the table.
        /// </summary>
        /// <exception cref="InvalidDataException">The table cannot be decrypted with any of the loaded table keys.</exception>
        public byte[] Key
        {
            get
            {
                // Don't extract the key until someone needs it
                if (key == null)
                {
                    ExtractKeyFromTableData();
                }

                return key;
            }

            private set
            {
                if (value == null || value.Length != 32)
                {
                    throw new ArgumentNullException("value", @"A valid 256-bit key is required");
                }

                key = value;

                byte[] keyHash = key.ToSHA256Hash();

                Array.Resize(ref tableData, 1 + 32 + 16);
                tableData.FillWithRandomData();

                // start with no table keys
                tableData[0] = 0;

                // next 32 bytes are the plain-text key hash
                Buffer.BlockCopy(keyHash, 0, tableData, 1, 32);
            }
        }

        /// <summary>
        /// Stores the key in the table after it has been encrypted with the specified new table key.
        /// </summary>
        /// <param name="newKey">The key used to encrypt the plain-text key in this table.</param>
        public void AddEncryptedKey(byte[] newKey)
        {
            CryptoUtils.ValidateKey(newKey);

            // We will attempt to get the key here in case it was removed.
            if (key == null)
            {
                ExtractKeyFromTableData();
            }

            CryptoUtils.ValidateKey(key);

            byte[] encryptedKey;

            using (SymmetricAlgorithm aes = CryptoUtils.CreateAes(CipherMode.CBC))
            {
                aes.Padding = PaddingMode.None;

                using (ICryptoTransform transform = aes.CreateEncryptor(newKey, this.IV))
                {
                    encryptedKey = transform.TransformFinalBlock(key, 0, 32);
                }
            }

            // Find duplicates
            for (int i = 0; i < Count; i++)
            {
                int keyOffset = 1 + 32 + 16 + (32 * i);

                if (encryptedKey.ContentsEquals(0, tableData, keyOffset, 32))
                {
                    return;
                }
            }

            if (tableData[0] == byte.MaxValue)
            {
                throw new InvalidOperationException("The key table cannot hold any more entries");
            }

            // Append the new entry
            int position = tableData.Length;

            Array.Resize(ref tableData, position + 32);

            Buffer.BlockCopy(encryptedKey, 0, tableData, position, 32);

            tableData[0]++;
        }

        /// <summary>
        /// Checks that the key of this table matches the key in another.
        /// </summary>
        /// <param name="otherTable">The second key table.</param>
        /// <returns><see langword="true"/> if the tables match.</returns>
        public bool KeyMatches(KeyTable otherTable)
        {
            if (ReferenceEquals(this, otherTable))
            {
                return true;
            }

            byte[] thisKey = Key;

            if (otherTable == null || otherTable.Key == null)
            {
                return thisKey == null;
            }

            if (thisKey == null)
            {
                return otherTable.Key == null;
            }

            return thisKey.ContentsEquals(otherTable.Key);
        }

        /// <summary>
        /// Loads a table from a stream.
        /// </summary>
        /// <param name="stream">The stream that contains the table.</param>
        /// <param name="tableKeys">A sequence of table keys in bytes needed to decrypt the keys in the table.</param>
        /// <returns>The total length of the stream in bytes, including the table.</returns>
        public int LoadFromStream(Stream stream, params byte[][] tableKeys)
        {
            key = null;

            tableData = stream.ReadBytes(1);

            if (tableData[0] == 0)
            {
                storedTableKeys = null;

                return 1;
            }

            int length = 1 + 32 + 16 + (32 * tableData[0]);

            Array.Resize(ref tableData, length);

            stream.ReadBuffer(tableData, 1, length - 1);

            storedTableKeys = tableKeys;

            return length;
        }

        private void ExtractKeyFromTableData()
        {
            byte count = tableData == null ? (byte)0 : tableData[0];

            if (count == 0)
            {
                return;
            }

            byte[] keyBytes = new byte[16 + 32];

            Buffer.BlockCopy(tableData, 1 + 32, keyBytes, 0, 16);

            // find the entry that encrypts the plaintext Key
            for (int i = 0; key == null && i < count; i++)
            {
                int keyOffset = 1 + 32 + 16 + (32 * i);

                Buffer.BlockCopy(tableData, keyOffset, keyBytes, 16, 32);

                // try with all the stored keys
                foreach (byte[] storedKey in storedTableKeys)
                {
                    var decryptedKeyBytes = new byte[64];
                    int decryptedKeyLength = keyBytes.DecryptWithAes(
                        0, keyBytes.Length, storedKey, CipherMode.CBC, PaddingMode.None, ref decryptedKeyBytes, 0);

                    if (decryptedKeyBytes.ToSHA256Hash(0, decryptedKeyLength).ContentsEquals(0, tableData, 1, 32))
                    {
                        Array.Resize(ref decryptedKeyBytes, decryptedKeyLength);

                        key = decryptedKeyBytes;
                        break;
                    }
                }
            }

            if (key == null)
            {
                throw new InvalidDataException("Unable to decrypt any key table entries");
            }
        }

        /// <summary>
        /// Saves this table to a stream.
        /// </summary>
        /// <param name="stream">The stream to save this table to.</param>
        public void SaveToStream(Stream stream)
        {
            stream.Write(tableData);
        }
    }
}
