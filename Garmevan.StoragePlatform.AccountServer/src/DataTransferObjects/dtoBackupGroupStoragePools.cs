/*
 * Pairs a pool's string id and name with a Selected flag, plus a space-management type and
 * threshold that are both nullable.
 */
using Garmevan.StoragePlatform.AccountServer.Enums;

namespace Garmevan.StoragePlatform.AccountServer.DataTransferObjects
{
    /// <summary>A storage pool a backup group may use.</summary>
    public class dtoBackupGroupStoragePools
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool Selected { get; set; }
        public SpaceManagementType? SpaceManagementType { get; set; }
        public int? Threshold { get; set; }
    }
}
