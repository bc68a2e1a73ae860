/*
 * Holds a table's mount entries and stores them as one encrypted blob: a 28-byte header, then a
 * body with a 16-bit entry count followed by each entry's own serialized form. Loading decrypts
 * the body in place in the caller's buffer and parses it. Saving builds the plain body in memory,
 * encrypts it in place and writes the header and body together. The layout version given at
 * construction is handed to each entry and decides which optional sections it reads.
 */
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.Cryptography.OpenSSL;
using Renvinex.Utilities.Streams;
using Renvinex.Utilities.Streams.Advanced;

namespace Garmevan.StoragePlatform.Indexing.Gen3
{
    public sealed class MountTable : List<MountTableEntry>
    {
        /// <summary>
        /// Passed to every entry read by LoadFromStream, where it controls which optional entry
        /// sections are read.
        /// </summary>
        private readonly int layoutVersion;

        public MountTable(int layoutVersion)
        {
            this.layoutVersion = layoutVersion;
        }

        /// <summary>
        /// Decrypts and parses during construction, so a wrong key or damaged data fails here;
        /// scratchBuffer is reused by every read.
        /// </summary>
        public MountTable(byte[] buffer, byte[] key, byte[] scratchBuffer, int layoutVersion)
            : this(layoutVersion)
        {
            LoadFromEncryptedBuffer(buffer, key, scratchBuffer);
        }

        private void LoadFromEncryptedBuffer(byte[] buffer, byte[] key, byte[] scratchBuffer)
        {
            try
            {
                // The body from offset 28 is decrypted over itself; the header regions at offsets
                // 0 and 12 are passed to the cipher alongside it.
                EvpAesGcm.Decrypt(key, buffer, 0, buffer, 12, buffer, 28, buffer.Length - 28, buffer, 28);
            }
            catch (CryptographicException e)
            {
                // Any cipher failure is reported as a corrupt table, with the original failure
                // kept as the inner exception.
                throw new CryptographicException("Mount table is corrupt", e);
            }

            // Views only the decrypted body, read-only, over the same array rather than a copy.
            using (var stream = new MemoryStream(buffer, 28, buffer.Length - 28, false, true))
            {
                LoadFromStream(stream, scratchBuffer);
            }
        }

        internal void LoadFromStream(Stream stream, byte[] scratchBuffer)
        {
            // A count of zero or below adds no entries.
            var count = stream.ReadInt16();

            for (var i = 0; i < count; i++)
            {
                Add(new MountTableEntry(stream, scratchBuffer, layoutVersion));
            }
        }

        internal void SaveToStream(Stream stream, byte[] key, byte[] scratchBuffer, int? updatedVersion = null)
        {
            // The 28 header bytes start out random and are written ahead of the body, which
            // matches the offset 28 that loading expects.
            var bytes = new byte[28].FillWithRandomData();

            using (var buffer = new MemoryStream())
            {
                buffer.Write(bytes, 0, bytes.Length);

                // Written as 16 bits to match the ReadInt16 in LoadFromStream.
                buffer.WriteInt16(
                    (short)Count, scratchBuffer, 0);

                foreach (var entry in this)
                {
                    // A non-null updatedVersion is also stored in each entry, which changes how
                    // that entry saves later.
                    entry.SaveToStream(buffer, scratchBuffer, updatedVersion);
                }

                // GetBuffer returns the internal array, which can be longer than the data, so only
                // buffer.Length bytes are encrypted and written.
                var contents = buffer.GetBuffer();
                EvpAesGcm.Encrypt(key,
                    contents, 0,
                    contents, 28, (int)(buffer.Length - 28),
                    contents, 28,
                    contents, 12);

                stream.Write(contents, 0, (int)buffer.Length);
            }
        }
    }
}
