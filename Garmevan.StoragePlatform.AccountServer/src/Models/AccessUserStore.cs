using System;

namespace Garmevan.StoragePlatform.AccountServer.Models
{
    /// <summary>
    /// A key/value pair stored for a console user
    /// </summary>
    public class AccessUserStore
    {
        /// <summary>Gets/sets Primary key</summary>
        public int Id { get; set; }

        /// <summary>Gets/sets Key of the user</summary>
        public int AccessUserId { get; set; }

        /// <summary>Gets/sets Key of the value</summary>
        public string Name { get; set; }

        /// <summary>Gets/sets The stored value</summary>
        public string Value { get; set; }
    }
}
