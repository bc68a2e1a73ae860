/*
 * Marks a physical file entry as a full-file entry and exposes a comparer that defers to the
 * entries' own ordering.
 */
using System.Collections.Generic;

namespace Garmevan.StoragePlatform.Indexing
{
    public sealed class FullFileEntry : PhysicalFileEntry, IComparer<FullFileEntry>
    {
        public override IndexEntryType EntryType
        {
            get { return IndexEntryType.FullFile; }
        }

        /// <summary>
        /// Compares through LogicalFileEntry ordering.
        /// </summary>
        public int Compare (FullFileEntry x, FullFileEntry y)
        {
            // A null x throws here, since CompareTo is called on it.
            return x.CompareTo (y);
        }
    }
}
