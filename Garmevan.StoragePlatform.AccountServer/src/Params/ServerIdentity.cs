namespace Garmevan.StoragePlatform.AccountServer.Params
{
    /// <summary>What identifies a server of the platform: its id, GUID, address and storage pool.</summary>
    public class ServerIdentity
    {
        /// <summary>Primary key of the server.</summary>
        public int Id { get; set; }

        /// <summary>GUID of the server.</summary>
        public string Guid { get; set; }

        /// <summary>The server's address as "ip:port".</summary>
        public string IpPort { get; set; }

        /// <summary>The type of the server (PresetServerType).</summary>
        public int ServerTypeId { get; set; }

        /// <summary>The storage pool of the server.</summary>
        public int? PoolId { get; set; }
    }
}
