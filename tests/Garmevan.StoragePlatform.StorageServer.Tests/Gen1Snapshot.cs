/*
 * Builds a Generation 1 snapshot on disk from a map of file names to contents. Each file is
 * compressed in memory and described by a FullFileEntry whose thumbprint, size and CRC come from
 * those bytes. Each is then written, encrypted, to a bucket file named by its path hash. The index
 * of all entries, with a C: directory entry first, is written last as Index.dat.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Indexing;
using Renvinex.StoragePlatform.Indexing;
using Renvinex.Utilities;
using Renvinex.Utilities.Compression;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.Streams;
using Renvinex.Utilities.Strings;
using Index = Garmevan.StoragePlatform.Indexing.Index;

namespace Garmevan.StoragePlatform.StorageServer.Tests
{
    /// <summary>Writes Generation 1 snapshots for the tests that import one (also linked by the StorageServerProtocol tests).</summary>
    internal static class Gen1Snapshot
    {
        internal static readonly DateTime Date = new DateTime(2024, 3, 1, 10, 11, 46, DateTimeKind.Utc);

        /// <summary>
        /// A Generation 1 snapshot as a client writes it for import: the folder of the backup date
        /// with Index.dat and one data file per file, named by its path hash, all under the user key.
        /// </summary>
        internal static void Write(string folder, string userKey, IDictionary<string, byte[]> files)
        {
            byte[] key = Encoding.UTF8.GetBytes(userKey);
            var entries = new List<IndexMetaEntry> { Entry(@"C:", new DirectoryEntry()) };
            foreach (var file in files)
            {
                var compressed = new MemoryStream();
                using (var stream = compressed.Compress(true))
                    stream.Write(file.Value, 0, file.Value.Length);
                // The thumbprint is the MD5 of the uncompressed content together with its length,
                // while LocalSize and LocalCrc describe the compressed bytes that go into the data
                // file.
                var entry = Entry(@"C:\" + file.Key, new FullFileEntry { Thumbprint = new Thumbprint(MD5.HashData(file.Value), file.Value.Length), LocalSize = compressed.Length, LocalCrc = Crc(compressed.ToArray()) });
                entries.Add(entry);
                string path = Path.Combine(folder, entry.Entry.PathHash.GetLegacyBucketFileName(true));
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // The Blowfish key is the raw UTF-8 bytes of the user key, the same bytes later
                // used for Index.dat.
                using (var data = File.Create(path).EncryptWithBlowfishCBC(key))
                    data.Write(compressed.ToArray(), 0, (int)compressed.Length);
            }

            // Writes pass through Compress first and then the Blowfish layer, so Index.dat holds
            // the compressed index in encrypted form.
            using (var index = File.Create(Path.Combine(folder, "Index.dat")).EncryptWithBlowfishCBC(key).Compress())
                Index.SaveToClientStream(entries, Index.INDEX_VERSION_V3, index);
        }

        private static uint Crc(byte[] data)
        {
            // A CrcStream over Stream.Null computes the CRC of the written bytes while discarding
            // them.
            var crc = new CrcStream(Stream.Null, false);
            crc.Write(data, 0, data.Length);
            return crc.Crc;
        }

        private static IndexMetaEntry Entry(string path, IndexEntry entry)
        {
            entry.PathHash = MD5.HashData(Encoding.UTF8.GetBytes(path));
            entry.LastModified = Date;
            return new IndexMetaEntry { PathData = path, Entry = entry };
        }
    }
}
