/*
 * Base for index entries without file content. In the V2 layout it keeps a 36-byte reserved block
 * ahead of the base fields: it skips that block on load and writes it as zeros on save.
 */
using System.Collections.Generic;
using System.IO;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.Streams;

namespace Garmevan.StoragePlatform.Indexing
{
    public abstract class NoContentEntry : IndexEntry, IComparer<DirectoryEntry>
    {
        private const int UNUSED_BYTES_V2 = 36;

        public int Compare(DirectoryEntry x, DirectoryEntry y)
        {
            return x.CompareTo(y);
        }

        protected internal override void LoadFromStreamV2(Stream stream, IndexMetaEntry metaEntry, byte[] scratchBuffer)
        {
            // The reserved bytes are read into scratchBuffer and discarded, so the buffer must
            // hold at least 36 bytes, and its earlier contents are overwritten.
            stream.ReadBuffer(scratchBuffer, 0, UNUSED_BYTES_V2);
            base.LoadFromStreamV2(stream, metaEntry, scratchBuffer);
        }

        public override void SaveToStreamV2(IndexMetaEntry metaEntry, Stream stream, byte[] scratchBuffer)
        {
            stream.Write(scratchBuffer.FillWith(0, 0, UNUSED_BYTES_V2), 0, UNUSED_BYTES_V2);
            base.SaveToStreamV2(metaEntry, stream, scratchBuffer);
        }
    }
}
