/*
 * Stores a list of 32-byte keys as one AES-GCM sealed record and reads it back. SaveToStream
 * writes a two-byte key count, a 12-byte random nonce, a 16-byte tag and then the keys encrypted
 * under listKey. LoadFromStream reads the same layout, authenticates and decrypts it in a pooled
 * buffer, and appends each key to the caller's list. Both return the stream byte count, 30 plus 32
 * per key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Cryptography.OpenSSL;
using Renvinex.Utilities.Streams;
using Renvinex.Utilities.Strings;

namespace Renvinex.Utilities.Cryptography
{
    public static class KeyList
    {
        public static int LoadFromStream(Stream stream, byte[] listKey, List<byte[]> targetList)
        {
            short numberOfKeys = stream.ReadInt16();
            if (numberOfKeys < 1)
            {
                throw new InvalidDataException("A positive number of keys is required");
            }

            targetList.Capacity = targetList.Count + numberOfKeys;
            int encKeyLength = numberOfKeys * 32;
            // For 3 keys this is 12 + 16 + 96 = 124 bytes after the count, with the nonce at 0,
            // the tag at 12 and the key data at 28.
            int blobLength = 12 + 16 + encKeyLength;

            var buffer = GCUtils.BufferManager.TakeBuffer(blobLength);
            try
            {
                stream.ReadBuffer(buffer, 0, blobLength);

                try
                {
                    // Decrypts in place over the ciphertext; a wrong listKey or altered data fails
                    // the tag check and is reported as corrupt data.
                    EvpAesGcm.Decrypt(listKey, buffer, 0, buffer, 12, buffer, 28, encKeyLength, buffer, 28);
                }
                catch (CryptographicException e)
                {
                    throw new InvalidDataException("Key list is corrupt", e);
                }

                for (int i = 0; i < numberOfKeys; i++)
                {
                    // Each key is copied into its own array because the pooled buffer is handed
                    // back below.
                    targetList.Add(buffer.Range(28 + i * 32, 32));
                }
            }
            finally
            {
                GCUtils.BufferManager.ReturnBuffer(buffer);
            }

            return 2 + blobLength;
        }

        public static int SaveToStream(IList<byte[]> listOfKeys, byte[] listKey, Stream stream)
        {
            int keyCount = listOfKeys.Count;
            if (keyCount < 1)
            {
                throw new ArgumentOutOfRangeException("listOfKeys", "A positive number of keys is required");
            }

            // The count is written as an Int16, so 32767 is the largest value it can hold.
            if (keyCount > 32767)
            {
                throw new ArgumentOutOfRangeException("listOfKeys", "A maximum of 32767 keys is supported");
            }

            if (listOfKeys.Any(key => key.Length != 32))
            {
                throw new ArgumentException("All keys must be 256 bits in length", "listOfKeys");
            }

            int keyListLen = keyCount*32; // 256-bit keys
                
            // int16 -> <12-byte nonce> -> <16-byte tag> -> ...
            int numberOfBytesRequired = 30 + keyListLen;

            byte[] buffer = GCUtils.BufferManager.TakeBuffer(numberOfBytesRequired);
            try
            {
                // The random fill supplies the nonce at bytes 2 to 13; the count, the keys and the
                // tag then overwrite their own ranges.
                buffer.FillWithRandomData();
                ByteOrderConverter.ToBytes((short)keyCount, buffer, 0);
                for (int i = 0; i < keyCount; i++)
                {
                    Buffer.BlockCopy(listOfKeys[i], 0, buffer, 30 + (i * 32), 32);
                }

                EvpAesGcm.Encrypt(listKey, buffer, 2, buffer, 30, keyListLen, buffer, 30, buffer, 14);

                stream.Write(buffer, 0, numberOfBytesRequired);
            }
            finally
            {
                GCUtils.BufferManager.ReturnBuffer(buffer);
            }

            return numberOfBytesRequired;
        }
    }
}
