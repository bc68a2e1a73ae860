using System;

namespace Garmevan.StoragePlatform.AccountServer.Models
{
    /// <summary>
    /// A backup group a console user may manage, by user name
    /// </summary>
    public class AccessUserBackupGroupIds
    {
        /// <summary>Gets/sets Key of the group</summary>
        public int Id { get; set; }

        /// <summary>Gets/sets Login name of the user</summary>
        public string AccessUser { get; set; }
    }
}
