/*
 * Pairs a Thumbprint with the location of an item, given as backup date, mount point GUID and item
 * id, in a shape Newtonsoft.Json can serialize. The Thumbprint object itself is skipped, and its
 * raw bytes are written instead under "thumbprint", with the location nested under "itemLocation".
 */
using Renvinex.StoragePlatform.Indexing;

using System;

using Newtonsoft.Json;

namespace Garmevan.StoragePlatform.StorageServer.Tasks.Gen3.MalwareScan
{
    public class PreviousCleanVersion
    {
        public PreviousCleanVersion(Thumbprint thumbprint, DateTime backupDate, Guid mountPointGuid, int itemId)
        {
            this.Thumbprint = thumbprint;
            this.ItemLocation = new ItemLocation
            {
                BackupDate = backupDate,
                MountPointId = mountPointGuid,
                ItemId = itemId
            };
        }

        [JsonIgnore]
        public Thumbprint Thumbprint { get; set; }

        /// <summary>
        /// Get-only, so Json.NET writes it when serializing but has no setter to fill when reading
        /// JSON back.
        /// </summary>
        [JsonProperty("thumbprint")]
        public byte[] ThumbprintValue
        {
            get
            {
                return Thumbprint.Value;
            }
        }

        [JsonProperty("itemLocation")]
        public ItemLocation ItemLocation { get; set; }
    }

    public class ItemLocation
    {
        [JsonProperty("backupDate")]
        public DateTime BackupDate { get; set; }
        [JsonProperty("mountPointId")]
        public Guid MountPointId { get; set; }
        [JsonProperty("itemId")]
        public int ItemId { get; set; }
    }
}
