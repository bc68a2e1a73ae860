namespace Renvinex.StoragePlatform.Indexing
{
    /// <summary>
    /// The hash of a <see cref="Thumbprint"/>; as a byte it is the type that precedes a typed thumbprint.
    /// </summary>
    public enum ThumbprintHash : byte
    {
        Empty = 0,
        Md5 = 1,
        Sha256 = 2,
        /// <summary>SHA-256 with delta-block information (the compound hash).</summary>
        CompoundSha256Md5 = 3,
        /// <summary>A pair record of the indexing part (a legacy hash beside the thumbprint).</summary>
        ChunkSha512Pair = 4,
        /// <summary>A hash type that data files name; no thumbprint of this version has it.</summary>
        SHA384 = 5,

        // The same values under the names the data files use: MD5 thumbprints are the legacy
        // (Blowfish) files, SHA-256 ones the AES files, compound ones the chunked files.
        MD5 = Md5, Legacy = Md5, SHA512 = Sha256, XXH128 = CompoundSha256Md5
    }
}
