/*
 * Pairs a FileId with a file size, where the one-argument constructor leaves FileSize at zero.
 */
using Renvinex.Utilities.FileSystem;

namespace Garmevan.StoragePlatform.Indexing.Gen3.Hierarchy
{
    public class ItemToHydrate
    {
        public ItemToHydrate(FileId uniqueId)
        {
            UniqueId = uniqueId;
        }

        public ItemToHydrate(FileId uniqueId, long fileSize): this(uniqueId)
        {
            FileSize = fileSize;
        }

        public FileId UniqueId { get; }

        public long FileSize { get; }
    }
}
