using System;

namespace Garmevan.StoragePlatform.AccountServer.Models
{
    /// <summary>
    /// View of the backup groups each console user administers
    /// </summary>
    public class BackupGroupByAdminUser
    {
        /// <summary>Gets/sets Key of the group</summary>
        public int Id { get; set; }

        /// <summary>Gets/sets Login name of the user</summary>
        public string AccessUser { get; set; }
    }
}
