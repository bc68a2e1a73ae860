using CookComputing.XmlRpc;

namespace Garmevan.StoragePlatform.AccountServer.DataContract
{
    /// <summary>A server of the platform as the console lists it (service.GetAllServers, api/system/servers).</summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class ServerInfo
    {
        /// <summary>Key of the server in BackupServer (0: this account server when it is not listed there).</summary>
        public int Id { get; set; }

        /// <summary>Name of the server.</summary>
        public string Name { get; set; }

        /// <summary>Type of the server (PresetServerType).</summary>
        public int ServerType { get; set; }

        /// <summary>Guid of the server.</summary>
        public string Guid { get; set; }

        /// <summary>Address of the server.</summary>
        public string Ip { get; set; }

        /// <summary>Port of the server.</summary>
        public int Port { get; set; }
    }
}
