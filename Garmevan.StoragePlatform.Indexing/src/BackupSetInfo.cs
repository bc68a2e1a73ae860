/*
 * Holds the id, byte index and description of a backup set, all settable after construction.
 */
using System;

namespace Garmevan.StoragePlatform.Indexing
{
    using System;

    public class BackupSetInfo
    {
        public BackupSetInfo(Guid id, byte index, string description)
        {
            Id = id;
            Index = index;
            Description = description;
        }

        public string Description { get; set; }
        public Guid Id { get; set; }
        public byte Index { get; set; }
    }
}
