using System;

namespace Garmevan.StoragePlatform.AccountServer.Models
{
    /// <summary>
    /// View of the limits of a backup group
    /// </summary>
    public class BackupGroupLimits
    {
        /// <summary>Gets/sets Key of the group</summary>
        public int Id { get; set; }

        /// <summary>Gets/sets Maximum number of accounts</summary>
        public int MaxUsers { get; set; }

        /// <summary>Gets/sets Maximum space in MB</summary>
        public int MaxSize { get; set; }
    }
}
