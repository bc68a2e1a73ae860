/*
 * A single erased id when no end id is given, otherwise a range starting at StartId and ending at
 * EndId; the constructor derives the type from endId.
 */
namespace Garmevan.StoragePlatform.Indexing.Gen3
{
    public class FileErasure
    {
        public FileErasure()
        { }

        public FileErasure(int startId, int? endId = null)
        {
            StartId = startId;
            EndId = endId;
            ErasureType = endId.HasValue ? FileErasureType.Range : FileErasureType.Single;
        }

        public FileErasureType ErasureType { get; private set; }

        public int StartId { get; private set; }

        public int? EndId { get; private set; }
    }
}
