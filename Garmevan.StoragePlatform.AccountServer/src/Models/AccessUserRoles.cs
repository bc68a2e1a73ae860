using System;

namespace Garmevan.StoragePlatform.AccountServer.Models
{
    /// <summary>
    /// Gives a console user a role in a backup group
    /// </summary>
    public class AccessUserRoles
    {
        /// <summary>Gets/sets Primary key</summary>
        public int Id { get; set; }

        /// <summary>Gets/sets Key of the user</summary>
        public int AccessUserId { get; set; }

        /// <summary>Gets/sets Key of the role</summary>
        public int AccessRoleId { get; set; }

        /// <summary>Gets/sets Key of the group</summary>
        public int BackupGroupId { get; set; }
    }
}
