/*
 * Adds the fields shared by file entries on top of IndexEntry: an item id, a scanned size and a
 * data format index, which are copied between entries and read from a version 8 stream.
 */
using System.IO;
using System.Xml.Serialization;
using Renvinex.Utilities.Streams.Advanced;

namespace Garmevan.StoragePlatform.Indexing.Gen3
{
    public abstract class BaseFileEntry : IndexEntry
    {
        public int ItemId { get; set; }

        public long ScannedSize { get; private set; }

        public int DataFormatIndex { get; private set; }

        internal override void AssignFrom(IndexEntry entry)
        {
            base.AssignFrom(entry);
            var file = entry as BaseFileEntry;
            if (file == null)
            {
                return;
            }
            this.ItemId = file.ItemId;
            this.ScannedSize = file.ScannedSize;
            this.DataFormatIndex = file.DataFormatIndex;
        }

        public override void LoadFromStreamV8(Stream stream, IndexMetaEntry metaEntry, byte[] scratchBuffer)
        {
            // After the base fields come an int32 item id, an int64 scanned size and a single
            // byte, so DataFormatIndex is limited to 0 through 255.
            base.LoadFromStreamV8(stream, metaEntry, scratchBuffer);
            this.ItemId = stream.ReadInt32(scratchBuffer);
            this.ScannedSize = stream.ReadInt64(scratchBuffer);
            this.DataFormatIndex = stream.ReadUInt8(scratchBuffer);
        }
    }
}
