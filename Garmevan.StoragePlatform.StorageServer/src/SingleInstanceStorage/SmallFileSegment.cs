namespace Garmevan.StoragePlatform.StorageServer.SingleInstanceStorage
{
    /// <summary>The kind of a small file container segment, given by its first data byte.</summary>
    public enum SmallFileSegmentVersion : byte
    {
        /// <summary>A deleted segment, whose version byte was zeroed.</summary>
        Deleted = 0,
        /// <summary>A data file: version, hash length, hash, content.</summary>
        DataFile = 1,
        /// <summary>A data file of the second layout, with the same header.</summary>
        DataFileV2 = 2,
        /// <summary>The container header with the end-of-content pointer.</summary>
        Header = 255
    }

    /// <summary>One segment read from a small file container: where it lies and its data.</summary>
    public class SmallFileSegment
    {
        /// <summary>Gets or sets the offset of the segment's 8-byte length prefix in the container.</summary>
        public long VolumeId { get; set; }

        /// <summary>Gets or sets the offset of the segment after this one.</summary>
        public long NextVolumeId { get; set; }

        public long DataLength { get; set; }

        public byte[] DataBuffer { get; set; }

        public SmallFileSegmentVersion GetVersion() => (SmallFileSegmentVersion)DataBuffer[0];
    }
}
