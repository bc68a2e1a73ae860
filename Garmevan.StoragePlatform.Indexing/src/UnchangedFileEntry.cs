using System.Collections.Generic;

namespace Garmevan.StoragePlatform.Indexing
{
    /// <summary>
    /// Commonly, and in the older version of the index file format,
    /// files are either classified as added/changed/unchanged.
    /// 
    /// Files that are unchanged from the previous session are 
    /// present in the new session as UnchangedFileEntries.
    /// 
    /// This type is critical to incremental indexing, as it allows us
    /// to calculate the union of two sessions without reading an older
    /// version of the data hash or thumbprint of an unchanged file, like,
    /// unlike the union of native 4.0 sessions.
    /// </summary>
    public sealed class UnchangedFileEntry : LogicalFileEntry, IComparer<UnchangedFileEntry>
    {
        public UnchangedFileEntry()
        {
            State = IndexEntryState.Unchanged;
        }

        public override IndexEntryType EntryType
        {
            get { return IndexEntryType.Unchanged; }
        }

        internal override void AssignFrom(IndexEntry entry)
        {
            base.AssignFrom(entry);
            // Changed becomes Unchanged; any other state is left as it is.
            if (State == IndexEntryState.Changed)
            {
                State = IndexEntryState.Unchanged;
            }
        }

        public int Compare(UnchangedFileEntry x, UnchangedFileEntry y)
        {
            return x.CompareTo(y);
        }
    }
}
