using System;
using Renvinex.Utilities.Compression;

namespace Garmevan.StoragePlatform.StorageServer.SingleInstanceStorage
{
    /// <summary>
    /// An open stream of a data file that a restore keeps for the next chunk request, with whether
    /// a request is reading it now and when it was last used.
    /// </summary>
    public class CachedDataFile
    {
        public ChunkedDecompressionStreamGen3 DataStream { get; set; }

        public bool InUse { get; set; }

        public DateTime LastAccessed { get; set; }
    }
}
