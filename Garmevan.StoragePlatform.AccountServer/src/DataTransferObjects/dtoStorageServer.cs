/*
 * A storage server record as the API exchanges it: where it listens (IP and port), its guid, name,
 * type, region and pool, whether it is online, deleted or closed to new accounts, and when it was
 * created, changed and mirrored.
 */
using System;

namespace Garmevan.StoragePlatform.AccountServer.DataTransferObjects
{
    /// <summary>A storage server (api/storage/Servers).</summary>
    public class dtoStorageServer
    {
        public DateTime CreatedOn { get; set; }
        public bool Deleted { get; set; }
        public int Id { get; set; }
        public string IP { get; set; }
        public DateTime? MirrorCompleted { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public bool NoNewAccounts { get; set; }
        public bool OnLine { get; set; }
        public int Port { get; set; }
        public int? RegionId { get; set; }
        public string ServerGuid { get; set; }
        public string ServerName { get; set; }
        public int ServerTypeId { get; set; }
        public int? StoragePoolId { get; set; }
    }
}
