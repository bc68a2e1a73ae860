using System;

namespace Garmevan.StoragePlatform.AccountServer.Models
{
    /// <summary>
    /// A type of server (storage server, mirror, account server)
    /// </summary>
    public class ServerTypes
    {
        /// <summary>The type id of an account server that accounts are placed on (a slave account server).</summary>
        public const int AccountServer = (int)Garmevan.StoragePlatform.Common.Enums.PresetServerType.SlaveAccountServer;

        /// <summary>Gets/sets Primary key</summary>
        public int Id { get; set; }

        /// <summary>Gets/sets Name of the type</summary>
        public string Name { get; set; }
    }
}
