/*
 * A storage pool as the API exchanges it: its id and name, an optional region, and an optional
 * space management type with a threshold.
 */
using Garmevan.StoragePlatform.AccountServer.Enums;

namespace Garmevan.StoragePlatform.AccountServer.DataTransferObjects
{
    /// <summary>A storage pool (api/storage/Pools).</summary>
    public class dtoStoragePool
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int? RegionId { get; set; }
        public SpaceManagementType? SpaceManagementType { get; set; }
        public int? Threshold { get; set; }
    }
}
