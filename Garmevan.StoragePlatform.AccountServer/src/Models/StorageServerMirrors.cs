using System;

namespace Garmevan.StoragePlatform.AccountServer.Models
{
    /// <summary>
    /// A mirror relation between two storage servers
    /// </summary>
    public class StorageServerMirrors
    {
        /// <summary>Gets/sets Primary key</summary>
        public int Id { get; set; }

        /// <summary>Gets/sets Key of the server</summary>
        public int ServerId { get; set; }

        /// <summary>Gets/sets Key of the mirror server</summary>
        public int MirrorServerId { get; set; }

        /// <summary>Gets/sets When the last mirror completed</summary>
        public Nullable<System.DateTime> MirrorCompleted { get; set; }
    }
}
