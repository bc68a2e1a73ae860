using System.Collections.Generic;

namespace Garmevan.StoragePlatform.StorageServer.Structs
{
    /// <summary>
    /// Sizes are byte counts stored as long, so they stay correct on volumes larger than int can
    /// hold.
    /// </summary>
    public struct DataStorageStatus
    {
        /// <summary>
        /// The number of accounts on the server.
        /// </summary>
        public int Accounts;

        /// <summary>
        /// Accounts that requires upgrading.
        /// </summary>
        public List<string> AccountsToUpgrade;

        /// <summary>
        /// The amounts of free space remaining on the data storage in bytes.
        /// </summary>
        public long FreeSpace;

        /// <summary>
        /// The total disk space available in bytes.
        /// </summary>
        public long TotalSpace;

        /// <summary>
        /// for storage volumes, this is the lesser between the configured minimum value and 10% of <see cref="TotalSpace"/>
        /// </summary>
        public long StorageVolumeMinFreeSpace;

    }
}
