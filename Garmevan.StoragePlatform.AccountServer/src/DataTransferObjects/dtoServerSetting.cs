namespace Garmevan.StoragePlatform.AccountServer.DataTransferObjects
{
    /// <summary>Settings (XML) that the account server hands to the servers they apply to (api/system/serversettings).</summary>
    public class dtoServerSetting
    {
        public int Id { get; set; }

        public string Name { get; set; }

        /// <summary>The type of server they apply to (PresetServerType).</summary>
        public int ServerTypeId { get; set; }

        /// <summary>The region whose servers they apply to.</summary>
        public int? RegionId { get; set; }

        /// <summary>The storage pool whose servers they apply to.</summary>
        public int? StoragePoolId { get; set; }

        /// <summary>The one server they apply to.</summary>
        public int? ServerId { get; set; }

        /// <summary>The settings.</summary>
        public string XML { get; set; }
    }
}
