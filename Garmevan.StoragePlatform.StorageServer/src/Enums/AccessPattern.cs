/*
 * Names whether data is read in sequence or at random positions.
 */
using System;

namespace Garmevan.StoragePlatform.StorageServer.Enums
{
    public enum AccessPattern
    {
        Sequential,
        Random
    }
}
