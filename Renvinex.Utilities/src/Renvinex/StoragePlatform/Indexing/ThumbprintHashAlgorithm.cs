namespace Renvinex.StoragePlatform.Indexing
{
    /// <summary>
    /// The second hash of a compound thumbprint, in the low four bits of its hash information byte
    /// (the compound <see cref="Thumbprint"/> constructor writes 4 there).
    /// </summary>
    public enum ThumbprintHashAlgorithm : byte
    {
        Crc64 = 4
    }
}
