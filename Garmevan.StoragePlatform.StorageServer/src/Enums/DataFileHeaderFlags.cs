/*
 * Bit flags stored in one byte; both can be combined, giving 3.
 */
using System;

namespace Garmevan.StoragePlatform.StorageServer.Enums
{
    [Flags]
    public enum DataFileHeaderFlags : byte
    {
        CipherModeCBC = 1,
        ChunkIndexAtEnd = 2
    }
}
