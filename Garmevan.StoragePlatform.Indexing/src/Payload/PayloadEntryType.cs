namespace Garmevan.StoragePlatform.Indexing.Payload
{
    /// <summary>
    /// The type bytes of payload streams and of payload index records.
    /// </summary>
    public enum PayloadEntryType : byte
    {
        End = 0,
        Full = 1,
        Small = 2,
        Patch = 3,
        Missing = 4,
        Thumbprint = 5,
        Heartbeat = 6,
        Progress = 7,
        Cancel = 8,
        Padding = 9,
        Data = 10,
        SequenceBreak = 11
    }

    /// <summary>
    /// Whether a payload holds a whole backup or part of one.
    /// </summary>
    public enum PayloadType
    {
        Full,
        Partial
    }
}
