using System;

namespace Garmevan.StoragePlatform.AccountServer.Models
{
    /// <summary>
    /// A role that console users can be given
    /// </summary>
    public class AccessRoles
    {
        /// <summary>Gets/sets Primary key</summary>
        public int Id { get; set; }

        /// <summary>Gets/sets Name of the role</summary>
        public string Name { get; set; }

        /// <summary>Gets/sets Description of the role</summary>
        public string Description { get; set; }
    }
}
