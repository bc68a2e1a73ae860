using System;

namespace Garmevan.StoragePlatform.AccountServer.Models
{
    /// <summary>
    /// A trace message of a storage server
    /// </summary>
    public class StorageServerTrace
    {
        /// <summary>Gets/sets Primary key</summary>
        public long Id { get; set; }

        /// <summary>Gets/sets Key of the server</summary>
        public int ServerId { get; set; }

        /// <summary>Gets/sets When it was logged</summary>
        public System.DateTime LogDateTime { get; set; }

        /// <summary>Gets/sets The message</summary>
        public string Message { get; set; }
    }
}
