/*
 * Index entry for a directory, adding a node index and a listing start offset to the fields of its
 * base entry.
 */
using System.IO;
using Renvinex.Utilities.Streams.Advanced;

namespace Garmevan.StoragePlatform.Indexing
{
    public sealed class DirectoryEntry : NoContentEntry
    {
        public override IndexEntryType EntryType
        {
            get { return IndexEntryType.Directory; }
        }

        public int NodeIndex { get; set; }
        public long ListingStartOffset { get; set; }

        public object Context { get; set; }

        /// <summary>
        /// Copies the base fields first, then the two directory fields only when the source is also
        /// a DirectoryEntry; Context is never copied.
        /// </summary>
        internal override void AssignFrom(IndexEntry entry)
        {
            base.AssignFrom(entry);

            var dir = entry as DirectoryEntry;
            if (dir == null)
                return;

            NodeIndex = dir.NodeIndex;
            ListingStartOffset = dir.ListingStartOffset;
        }

        public override void LoadFromStreamV8(Stream stream, IndexMetaEntry metaEntry, byte[] scratchBuffer)
        {
            base.LoadFromStreamV8(stream, metaEntry, scratchBuffer);
            // The V8 layout stores a 32-bit node index right after the base fields;
            // ListingStartOffset is not read here.
            NodeIndex = stream.ReadInt32(scratchBuffer);
        }
    }
}
