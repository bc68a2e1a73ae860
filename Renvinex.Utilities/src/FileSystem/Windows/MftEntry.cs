/*
 * Plain mutable records for one entry: Frn, directory flag, RefCount, logical and allocated size,
 * the DataContainedInMft flag, and a list of ParentFrn-and-Name pairs.
 */
#region Namespaces

using System.Collections.Generic;

#endregion Namespaces

namespace Renvinex.Utilities.FileSystem.Windows
{
    public class MftEntry
    {
        #region Public Properties

        public bool IsDirectory { get; set; }

        public ulong Frn { get; set; }

        public int RefCount { get; set; }

        public ulong Size { get; set; }

        public ulong AllocatedSize { get; set; }

        public bool DataContainedInMft { get; set; }
        /// <summary>
        /// readonly only fixes the list instance, so references are still added to it; it starts
        /// with room for four.
        /// </summary>
        public readonly List<MftEntryReference> References = new List<MftEntryReference>(4);

        #endregion Public Properties
    }

    public class MftEntryReference
    {
        #region Public Properties

        public ulong ParentFrn { get; set; }

        public string Name { get; set; }

        #endregion Public Properties
    }
}
