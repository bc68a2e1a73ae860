using System;
using System.IO;
using Garmevan.StoragePlatform.Indexing.Gen3;
using Renvinex.Utilities;
using Renvinex.Utilities.Streams.Advanced;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.Indexing.Gen2.Conversion
{
    /// <summary>
    /// Base class for Index Nodes.
    /// <para>Nodes are items in the backup/restore set.</para>
    /// </summary>
    [Serializable]
    public class IndexTreeNode : IComparable<IndexTreeNode>
    {
        public string FileName { get; protected set; }

        public IndexEntryType EntryType { get; private set; }

        public DateTime LastModified { get; private set; }

        public IndexEntryState State { get; private set; }

        private static readonly ClientCharsetComparer comparer = ClientCharsetComparer.Instance;

        public IndexMap ExtraData { get; private set; }

        protected IndexTreeNode(IndexEntryType entryType, string fileName, DateTime lastModified, IndexEntryState state, IndexMap extraData)
        {
            FileName = fileName;
            EntryType = entryType;
            LastModified = lastModified;
            State = state;
            ExtraData = extraData;
        }

        /// <summary>
        /// Field order is modified time as Java time, name, state byte, then extra data; readers
        /// depend on this order.
        /// </summary>
        protected void SaveBasicInfo(Stream stream, byte[] scratchBuffer, IndexMapEntryCache cachedEntries, ref int refId)
        {
            stream.WriteInt64(LastModified.ToJava(), scratchBuffer);
            stream.WriteShortString(FileName, scratchBuffer);
            stream.WriteByte((byte)State);

            IndexMap.SaveToStream(ExtraData, stream, scratchBuffer, cachedEntries, ref refId);
        }

        /// <inheritdoc />
        public int CompareTo(IndexTreeNode other)
        {
            // Always uses the client charset comparer, even for case-sensitive headers, where
            // sorting is ordinal.
            return comparer.Compare(FileName, other.FileName);
        }

        /// <summary>
        /// A helper function that cascades what to do with pooled byte buffers.
        /// Currently this is specific to IndexMap entries.
        /// </summary>
        /// <remarks>We never return shared buffers (in IndexMap Key and Filters).</remarks>
        public virtual void ReturnPooledBuffers()
        {
            ReturnOwnPooledBuffers();
        }

        public void ReturnOwnPooledBuffers()
        {
            if (ExtraData != null)
            {
                ExtraData.ReturnPooledBuffers();
                // Set to null after the buffers are returned, so a second call does nothing and no
                // later save can use the returned buffers.
                ExtraData = null;
            }
        }
    }
}
