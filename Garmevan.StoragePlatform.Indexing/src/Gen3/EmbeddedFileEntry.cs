/*
 * Holds a file's contents inside the index entry itself; Size is the byte length of Data, or 0
 * when Data is null.
 */
using Renvinex.Utilities;
using Renvinex.Utilities.Streams;

namespace Garmevan.StoragePlatform.Indexing.Gen3
{
    public sealed class EmbeddedFileEntry : BaseFileEntry
    {
        public EmbeddedFileEntry()
        { }

        /// <summary>
        /// Contents of the file.
        /// </summary>
        public byte[] Data { get; set; }

        public override IndexEntryType EntryType => IndexEntryType.EmbeddedFile;
        
        public long Size => Data?.Length ?? 0;

        internal override void AssignFrom(IndexEntry entry)
        {
            base.AssignFrom(entry);
            var file = entry as EmbeddedFileEntry;
            if (file != null)
            {
                // Assigns the same array, so both entries share the bytes.
                this.Data = file.Data;
            }
        }
    }

}
