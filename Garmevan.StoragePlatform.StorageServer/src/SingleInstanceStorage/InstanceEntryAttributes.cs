using System;

namespace Garmevan.StoragePlatform.StorageServer.SingleInstanceStorage
{
    /// <summary>Flags of a data index entry, stored as one byte per entry in the data index file.</summary>
    [Flags]
    public enum InstanceEntryAttributes : byte
    {
        Unknown = 0,
        /// <summary>The entry has a pre-patch thumbprint: its data file is a patch.</summary>
        IsPatch = 1,
        ThumbprintIsOldFormat = 2,
        PrePatchThumbprintIsOldFormat = 4,
        /// <summary>The data is kept in the account's small file container.</summary>
        IsSmallFile = 8,
        OnDisk = 16,
        Searched = 32
    }
}
