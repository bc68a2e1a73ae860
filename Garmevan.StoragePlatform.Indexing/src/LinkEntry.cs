using System.IO;
using Renvinex.Utilities.Streams.Advanced;

namespace Garmevan.StoragePlatform.Indexing
{
    /// <summary>
    /// What a <see cref="LinkEntry"/> points to: another item (file) or a node (directory).
    /// </summary>
    public enum LinkType : byte
    {
        Item = 0,
        Node = 1
    }

    /// <summary>
    /// A gen3 index entry that points to another item or node of the same index. After the shared
    /// v8 fields it holds the link type byte and the 32-bit id of the target.
    /// </summary>
    public sealed class LinkEntry : IndexEntry
    {
        public override IndexEntryType EntryType => IndexEntryType.SymLink;

        public LinkType LinkType { get; set; }

        public int TargetId { get; set; }

        internal override void AssignFrom(IndexEntry entry)
        {
            base.AssignFrom(entry);
            if (entry is LinkEntry link)
            {
                LinkType = link.LinkType;
                TargetId = link.TargetId;
            }
        }

        public override void LoadFromStreamV8(Stream stream, IndexMetaEntry metaEntry, byte[] scratchBuffer)
        {
            base.LoadFromStreamV8(stream, metaEntry, scratchBuffer);
            LinkType = (LinkType)stream.ReadUInt8(scratchBuffer);
            TargetId = stream.ReadInt32(scratchBuffer);
        }
    }
}
