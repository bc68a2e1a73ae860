namespace Renvinex.Utilities.Compression
{
    /// <summary>
    /// A chunk on its way through a chunked compression stream: its info and its (pooled) data.
    /// </summary>
    public class Chunk
    {
        public ChunkInfo Info { get; set; }

        public byte[] Data { get; set; }

        /// <summary>The number of bytes of <see cref="Data"/> that belong to the chunk.</summary>
        public int DataLength { get; set; }
    }
}
