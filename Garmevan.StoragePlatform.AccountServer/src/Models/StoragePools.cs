using System;

namespace Garmevan.StoragePlatform.AccountServer.Models
{
    /// <summary>
    /// A pool of storage servers that groups store their accounts in
    /// </summary>
    public class StoragePools
    {
        /// <summary>Gets/sets Primary key</summary>
        public int Id { get; set; }

        /// <summary>Gets/sets Name of the pool</summary>
        public string Name { get; set; }

        /// <summary>Gets/sets How space is managed in the pool (SpaceManagementType)</summary>
        public int SpaceManagementType { get; set; }

        /// <summary>Gets/sets Threshold for the space management</summary>
        public Nullable<int> Threshold { get; set; }

        /// <summary>Gets/sets Key of the region of the pool</summary>
        public Nullable<int> RegionId { get; set; }

        /// <summary>Gets/sets Admin password of the pool's servers, encrypted</summary>
        public string Password { get; set; }
    }
}
