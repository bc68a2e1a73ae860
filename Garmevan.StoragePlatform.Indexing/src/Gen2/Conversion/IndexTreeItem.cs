using System;
using System.IO;
using Garmevan.StoragePlatform.Indexing.Gen3;
using Renvinex.StoragePlatform.Indexing;
using Renvinex.Utilities;
using Renvinex.Utilities.Streams.Advanced;

namespace Garmevan.StoragePlatform.Indexing.Gen2.Conversion
{
    /// <summary>
    /// A node representing a file or VSS Volume
    /// </summary>
    public class IndexTreeItem : IndexTreeNode
    {
        private long ScannedSize { get; }

        internal Thumbprint Thumbprint { get; set; }

        /// <summary>
        /// A ScannedSize of zero falls back to the thumbprint size.
        /// </summary>
        public IndexTreeItem(string fileName, LogicalFileEntry fileEntry, IndexMap extraData)
            : this(fileName, fileEntry.EntryType, fileEntry.LastModifiedSafe, fileEntry.State, fileEntry.Thumbprint, fileEntry.ScannedSize, extraData)
        {
            ScannedSize = fileEntry.ScannedSize;
            // There can be cases where Retina has not written scannedSize, use thumbprint size as backup
            Thumbprint = fileEntry.Thumbprint;
            if (ScannedSize == 0)
            {
                ScannedSize = Thumbprint.SizeOrDefault;
            }
        }

        public IndexTreeItem(string fileName, IndexEntryType entryType, DateTime lastModified, IndexEntryState state, Thumbprint thumbprint, long scannedSize, IndexMap extraData)
            : base(entryType, fileName, lastModified, state, extraData)
        {
            ScannedSize = scannedSize;
            Thumbprint = thumbprint;
            // There can be cases where Retina has not written scannedSize, use thumbprint size as backup
            if (ScannedSize == 0)
            {
                ScannedSize = Thumbprint.SizeOrDefault;
            }
        }

        protected void WriteIndexEntryStart(Stream stream, byte[] scratchBuffer, ref int itemId, IndexMapEntryCache cachedEntries, ref int refId)
        {
            stream.WriteUInt8((byte)EncodingTag.IndexEntryStart, scratchBuffer);
            SaveBasicInfo(stream, scratchBuffer, cachedEntries, ref refId);

            stream.WriteInt32(itemId, scratchBuffer);
            itemId += 1;
            stream.WriteInt64(ScannedSize, scratchBuffer);

            stream.WriteUInt8((byte)EncodingTag.IndexEntryNoChecksum, scratchBuffer);
        }

        /// <summary>
        /// Writes the entry header and then the thumbprint; an empty thumbprint is written as its
        /// size followed by a zero byte.
        /// </summary>
        public virtual void SaveItem(Stream stream, IThumbprintMapper thumbprintMapper, byte[] scratchBuffer, ref int itemId, IndexMapEntryCache cachedEntries, ref int refId)
        {
            WriteIndexEntryStart(stream, scratchBuffer, ref itemId, cachedEntries, ref refId);

            if (Thumbprint.IsEmpty)
            {
                stream.WriteInt64(Thumbprint.SizeOrDefault, scratchBuffer); // Write Thumbprint Size
                stream.WriteUInt8(0, scratchBuffer);                  // There's no Thumbprint
            }
            else
            {
                // We must replace the thumbprints if they aren't compound hash thumbprints.
                while (!Thumbprint.IsCompoundHash)
                {
                    var original = Thumbprint;
                    Thumbprint = thumbprintMapper.GetMappedThumbprint(Thumbprint);
                    // Check if a replacement wasn't found
                    if (Thumbprint == original)
                    {
                        throw new ApplicationException("A valid compound-hash thumbprint is required for Generation 3 indexes");
                    }
                }

                // Copy the 8 bytes that follow the hash and its trailing byte first
                Buffer.BlockCopy(Thumbprint.Value, 32 + 1, scratchBuffer, 0, 8);
                // Copy the thumbprint hash
                Buffer.BlockCopy(Thumbprint.Value, 0, scratchBuffer, 8 + 1, 32);
                // The byte after the hash goes between the two
                scratchBuffer[8] = Thumbprint.Value[32];

                stream.Write(scratchBuffer, 0, 1 + 8 + 32);
            }
        }
    }
}
