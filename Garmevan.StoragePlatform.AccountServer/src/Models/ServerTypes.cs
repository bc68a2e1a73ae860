using System;

namespace Garmevan.StoragePlatform.AccountServer.Models
{
    /// <summary>
    /// A type of server (storage server, mirror, account server)
    /// </summary>
    public class ServerTypes
    {
        /// <summary>The type id of the server a group's accounts are placed on (a storage server: the group's create path
        /// checks ServerTypeId 2 for the same field).</summary>
        public const int AccountServer = (int)Garmevan.StoragePlatform.Common.Enums.PresetServerType.StorageServer;

        /// <summary>Gets/sets Primary key</summary>
        public int Id { get; set; }

        /// <summary>Gets/sets Name of the type</summary>
        public string Name { get; set; }
    }
}
