using System;

namespace Garmevan.StoragePlatform.AccountServer.Models
{
    /// <summary>
    /// Links a console user to a backup group the user may manage
    /// </summary>
    public class AccessUserBackupGroups
    {
        /// <summary>Gets/sets Primary key</summary>
        public int Id { get; set; }

        /// <summary>Gets/sets Key of the user</summary>
        public int AccessUserId { get; set; }

        /// <summary>Gets/sets Key of the group</summary>
        public int BackupGroupId { get; set; }
    }
}
