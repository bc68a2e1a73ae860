using System;
using System.Collections.Generic;
using System.IO;
using Renvinex.Utilities.Streams.Advanced;

namespace Garmevan.StoragePlatform.Indexing.Gen3
{
    /// <summary>
    /// The tag bytes of footprint streams and footprint caches.
    /// </summary>
    public enum ChunkDataType : byte
    {
        EndOfChunks = 0,
        Uncompressed = 1,
        IndexId = 2,
        BlockSize = 3,
        EndOfCache = 4
    }

    /// <summary>
    /// Whether a file erasure names one item id or a range of them.
    /// </summary>
    public enum FileErasureType : byte
    {
        Single = 0,
        Range = 1
    }

    /// <summary>
    /// Kind of a mount point of a backup layout. Root mount points are the regular ones; the meta
    /// mount point holds the backup's meta index.
    /// </summary>
    public enum MountType
    {
        Root,
        Relative,
        Meta,

        Regular = Root,
        MetaIndex = Meta
    }

    /// <summary>
    /// The items of a mount point erased by one data erasure request.
    /// </summary>
    public interface IDataErasure
    {
        Guid ErasureId { get; }

        List<FileErasure> Files { get; }

        void SaveToStream(Stream stream, byte[] scratchBuffer);
    }

    /// <summary>
    /// The result of a malware scan of a mount point.
    /// </summary>
    public interface IMalwareScanResult
    {
        void SaveToStream(Stream stream, byte[] scratchBuffer);
    }

    /// <summary>
    /// A malware scan result as the mount table stores it: the scan id and its result text.
    /// </summary>
    public class MalwareScanResult : IMalwareScanResult
    {
        public MalwareScanResult(Guid scanId, string result)
        {
            ScanId = scanId;
            Result = result;
        }

        public MalwareScanResult(Stream stream, byte[] scratchBuffer)
        {
            ScanId = stream.ReadGuid(scratchBuffer);
            Result = stream.ReadShortString(scratchBuffer);
        }

        public Guid ScanId { get; }

        public string Result { get; }

        public void SaveToStream(Stream stream, byte[] scratchBuffer)
        {
            stream.WriteGuid(ScanId, scratchBuffer);
            stream.WriteShortString(Result ?? "", scratchBuffer);
        }
    }

    /// <summary>
    /// Reads the block hashes of a footprint stream.
    /// </summary>
    public interface IFootprintReader
    {
    }
}
