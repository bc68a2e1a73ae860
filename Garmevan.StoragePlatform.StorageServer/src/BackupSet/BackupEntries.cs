/*
 * Holds the list of files in a backup, built from an index's full and patch files, and writes that
 * list in a binary form. The form includes a resume point for a file that was partly uploaded.
 * ResumeEntry and ResumePosition are set within the assembly and affect both the size total and
 * the records that are written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Indexing;
using Index = Garmevan.StoragePlatform.Indexing.Index;
using Garmevan.StoragePlatform.Indexing.Gen3;
using Renvinex.StoragePlatform.Indexing;
using Renvinex.Utilities;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.Streams;

namespace Garmevan.StoragePlatform.StorageServer.BackupSet
{
    public sealed class BackupEntries : List<BackupEntry>
    {
        /// <summary>
        /// Written first by SaveToStream so that a reader can recognise the format.
        /// </summary>
        public const Int32 SIGNATURE = 800111100;

        public Int64 ResumePosition { get; internal set; }

        public LogicalFileEntry ResumeEntry { get; internal set; }

        /// <summary>
        /// Sums LocalSize over every entry and subtracts ResumePosition for the resume entry.
        /// Example: entries of 100 and 50 bytes, with the 50-byte one resumed at 20, give 130.
        /// </summary>
        public Int64 GetTotalLocalSize()
        {
            Int64 totalSize = 0;

            foreach (BackupEntry entry in this)
            {
                totalSize += entry.FileEntry.LocalSize;

                // assume file fully uploaded in this case, otherwise it would have a hole at the end that's counted towards the total
                if (entry.FileEntry == this.ResumeEntry)
                    totalSize -= this.ResumePosition;
            }

            return totalSize;
        }

        public void AddFilesFromIndex
        (
            Index index
        )
        {
            // Replaces any previous contents and sets capacity to the exact total, so the list
            // does not grow while adding. Full files are added before patch files.
            this.Clear();
            this.Capacity = index.FullFiles.Count + index.PatchFiles.Count;

            foreach (FullFileEntry entry in index.FullFiles)
                this.Add(new BackupEntry(entry));

            foreach (PatchFileEntry entry in index.PatchFiles)
                this.Add(new BackupEntry(entry));
        }

        #region BackupClient.InformReceived()
        public Int64 AlreadyHereSize { get; set; }
        public Int64 AlreadyHereCount { get; set; }
        #endregion

        /// <summary>
        /// Layout: a 4-byte signature, version byte 2, then for each entry its path hash followed
        /// by a 24-byte record. The record holds the resume position at offset 0, which stays zero
        /// unless this is the resume entry, and the local size at offset 16.
        /// </summary>
        public void SaveToStream
        (
            Stream                                                          stream,
            Renvinex.Utilities.Streams.Extensions.StreamCopyProgressDelegate onProgress
        )
        {
            const Byte CURRENT_VERSION = 2;

            stream.WriteInt32(SIGNATURE);
            stream.WriteByte(CURRENT_VERSION);

            Byte[] entryBuffer = new Byte[24];
            Int32 processCount = 0;
            Int32 fullCount = this.Count;
            foreach (BackupEntry entry in this)
            {
                stream.Write(entry.FileEntry.PathHash);

                // Zeroing the buffer for each entry keeps the previous entry's resume position out
                // of this record.
                entryBuffer.FillWithZeroes();

                if (this.ResumeEntry != null && entry.FileEntry == this.ResumeEntry)
                    this.ResumePosition.ToBytes(entryBuffer, 0);

                entry.FileEntry.LocalSize.ToBytes(entryBuffer, 16);

                stream.Write(entryBuffer, 0, 24);

                processCount++;
                // If onProgress returns false, writing stops at once and the stream gets no end
                // marker.
                if (onProgress != null && !onProgress(processCount, fullCount))
                    return;
            }

            // The end marker is 16 zero bytes in place of a path hash, then a record whose first
            // field is -1 and whose remaining bytes are zero.
            entryBuffer.FillWithZeroes();
            stream.Write(entryBuffer, 0, 16);
            (-1L).ToBytes(entryBuffer, 0);
            stream.Write(entryBuffer, 0, 24);
        }
    }
}
