/*
 * Builds the inputs that the indexing tests share. These are random 32-byte keys, SHA-256
 * thumbprints and index entries for directories, full files and unchanged files. Every entry is
 * keyed by the MD5 hash of its path and stamped with one fixed UTC time. Other helpers give a
 * version 3 client index in memory and temporary folders. The folders are collected in a shared
 * locked list and deleted together when the process exits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Garmevan.StoragePlatform.Indexing;
using Renvinex.StoragePlatform.Indexing;

namespace Garmevan.StoragePlatform.Indexing.Tests
{
    /// <summary>
    /// Entries, thumbprints and folders the tests build their indexes from.
    /// </summary>
    internal static class TestData
    {
        /// <summary>
        /// 32 bytes from the system random generator, so every call gives a different key.
        /// </summary>
        public static byte[] NewKey() => RandomNumberGenerator.GetBytes(32);

        /// <summary>
        /// A compound-hash thumbprint (SHA-256, 4 KiB delta blocks) of the given text.
        /// </summary>
        public static Thumbprint Thumbprint(string content) =>
            new Thumbprint(SHA256.HashData(Encoding.UTF8.GetBytes(content)), 4096, content.Length);

        /// <summary>
        /// Directory, File and Link all hash the path with PathHash, so the same path always gets
        /// the same 16-byte hash.
        /// </summary>
        public static IndexMetaEntry Directory(string path) =>
            new IndexMetaEntry { PathData = path, Entry = new DirectoryEntry { PathHash = PathHash(path), LastModified = Date } };

        public static IndexMetaEntry File(string path, Thumbprint thumbprint) =>
            new IndexMetaEntry { PathData = path, Entry = new FullFileEntry { PathHash = PathHash(path), Thumbprint = thumbprint, LastModified = Date } };

        public static IndexMetaEntry Link(string path, Thumbprint thumbprint) =>
            new IndexMetaEntry { PathData = path, Entry = new UnchangedFileEntry { PathHash = PathHash(path), Thumbprint = thumbprint, LastModified = Date } };

        /// <summary>
        /// Every entry built here carries this same time, so two builds of the same entries match.
        /// </summary>
        public static readonly DateTime Date = new DateTime(2024, 3, 1, 10, 11, 46, DateTimeKind.Utc);

        /// <summary>
        /// A version 3 client index of the entries.
        /// </summary>
        public static MemoryStream ClientIndex(IEnumerable<IndexMetaEntry> entries)
        {
            var stream = new MemoryStream();
            Index.SaveToClientStream(entries, Index.INDEX_VERSION_V3, stream);
            // Rewound so the caller reads the index from its first byte rather than from where
            // writing ended.
            stream.Position = 0;
            return stream;
        }

        /// <summary>
        /// Every folder NewFolder has made; the ProcessExit handler deletes each one recursively.
        /// </summary>
        private static readonly List<string> folders = new List<string>();

        static TestData()
        {
            // Deletion waits for the process to exit, so a folder stays usable for the whole run,
            // not just one test.
            AppDomain.CurrentDomain.ProcessExit += (sender, e) =>
            {
                foreach (var folder in folders)
                    System.IO.Directory.Delete(folder, true);
            };
        }

        /// <summary>
        /// A new temporary folder, deleted when the test run ends.
        /// </summary>
        public static string NewFolder()
        {
            // The "N" format gives 32 hex digits with no dashes, so each call gets a new folder
            // name.
            var path = Path.Combine(Path.GetTempPath(), "idx-" + Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(path);
            // List<T> is not safe for concurrent writers, so adds are locked against tests calling
            // in parallel.
            lock (folders)
                folders.Add(path);
            return path;
        }

        /// <summary>
        /// MD5 of the UTF-8 bytes of the path, 16 bytes.
        /// </summary>
        private static byte[] PathHash(string path) => MD5.HashData(Encoding.UTF8.GetBytes(path));
    }
}
