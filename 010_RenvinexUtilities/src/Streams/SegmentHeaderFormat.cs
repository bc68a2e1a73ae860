namespace Renvinex.Utilities.Streams
{
    /// <summary>
    /// The length prefix of a segment: its size and byte order (Intel = little-endian, Network =
    /// big-endian).
    /// </summary>
    public enum SegmentHeaderFormat
    {
        NoHeader,
        UInt8,
        Int16Intel,
        Int16Network,
        UInt16Intel,
        UInt16Network,
        Int32Intel,
        Int32Network,
        Int64Intel,
        Int64Network
    }
}
