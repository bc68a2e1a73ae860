using System.Collections.Generic;
using Renvinex.Utilities.Streams;
using Renvinex.Utilities.Streams.Advanced;

namespace Garmevan.StoragePlatform.Indexing
{
    /// <summary>
    /// Physical files are all files actually stored on the client.
    /// Instanced for patched (transformed) files as well.
    ///
    /// So like the index file itself, algorithms can used the PhysicalFileEntry
    /// as an invariant reference to which file on the client.
    /// </summary> 
    public abstract class PhysicalFileEntry : LogicalFileEntry, IComparer<PhysicalFileEntry>
    {
        protected PhysicalFileEntry()
        {
            // New physical files start out as Changed.
            State = IndexEntryState.Changed;
        }

        public int Compare(PhysicalFileEntry x, PhysicalFileEntry y)
        {
            return x.CompareTo(y);
        }

        internal override void AssignFrom(IndexEntry entry)
        {
            base.AssignFrom(entry);
            // If this is a physical file, make sure it gets marked as Changed unless a preexisting state has been supplied
            if (State == default(IndexEntryState))
            {
                State = IndexEntryState.Changed;
            }
        }
    }
}
