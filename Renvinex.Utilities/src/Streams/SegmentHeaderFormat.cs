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
        Int64Network,

        // The same formats under the names the other parts use. Their writers write lengths with
        // WriteInt64/WriteInt32/WriteInt16 (network byte order), so each name stands for that size.
        Default = Int64Network, LengthOnly = Int64Network, PositionAndLength = Int64Network, Bits24 = Int64Network,
        Summary = Int64Network, Double = Int64Network, OneByteVersion8BytesLength = Int64Network,
        Int32 = Int32Network, SegmentLength32 = Int32Network, ZeroInt32 = Int32Network,
        Int16 = Int16Network, TwoByteLengthPlusType = Int16Network,
        OneByteLength = UInt8, Version1 = UInt8
    }
}
