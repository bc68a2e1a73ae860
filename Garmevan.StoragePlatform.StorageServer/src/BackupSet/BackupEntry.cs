/*
 * Pairs a logical file entry with the per-file data used while backing it up, and defines an
 * ordering over entries. Entries sort by file-name hash, then by LocalCrc, then by Index. The same
 * rule is also offered as an IComparer, so a list can be sorted with any entry instance as the
 * comparer.
 */
using System;
using System.Collections.Generic;
using Garmevan.StoragePlatform.Indexing;
using Garmevan.StoragePlatform.Indexing.Gen3;
using Renvinex.Utilities.Collections;

namespace Garmevan.StoragePlatform.StorageServer.BackupSet
{
    public sealed class BackupEntry : IComparable<BackupEntry>, IComparer<BackupEntry>
    {
        /// <summary>
        /// Filled lazily from the file entry's thumbprint unless a constructor or the setter
        /// supplies it.
        /// </summary>
        private Byte[] hashForFileName;

        public BackupEntry(LogicalFileEntry entry)
        {
            this.FileEntry = entry;

            // Only this constructor copies the item id into Index; the constructors that take a
            // hash leave Index at 0.
            if (entry != null)
                this.Index = entry.ItemId;
        }

        public BackupEntry(Byte[] hashForFileName) : this(null, hashForFileName)
        {
        }

        public BackupEntry(LogicalFileEntry entry, Byte[] hashForFileName)
        {
            this.FileEntry = entry;
            this.hashForFileName = hashForFileName;
        }

        #region ctor

        public LogicalFileEntry FileEntry { get; set; }

        public Byte[] HashForFileName
        {
            // The computed hash is stored on first read. Without a supplied hash, FileEntry must
            // be non-null when this is read.
            get => this.hashForFileName = this.hashForFileName ?? this.FileEntry.Thumbprint.GetHashForFileNameOrDefault();
            set => this.hashForFileName = value;
        }

        #endregion

        public Int32 Index { get; set; }

        public Int64 VolumeId { get; set; }

        public Boolean? IsSmallFile { get; set; }

        public Boolean? IsPatch { get; set; }

        public UInt32 LocalCrc { get; set; }

        public int CompareTo(BackupEntry other)
        {
            // Entries with equal hashes are ordered by CRC, and entries that also share a CRC are
            // ordered by Index.
            Int32 result = this.HashForFileName.CompareTo(other.HashForFileName);
            if (result == 0)
            {
                result = this.LocalCrc.CompareTo(other.LocalCrc);
                if (result == 0)
                    result = this.Index.CompareTo(other.Index);
            }

            return result;
        }

        public int Compare(BackupEntry x, BackupEntry y)
        {
            return x.CompareTo(y);
        }
    }
}
