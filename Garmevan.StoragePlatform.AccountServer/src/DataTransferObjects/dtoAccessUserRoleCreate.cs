namespace Garmevan.StoragePlatform.AccountServer.DataTransferObjects
{
    /// <summary>A role to give a console user in a backup group (api/access/UserRoles).</summary>
    public class dtoAccessUserRoleCreate
    {
        public int AccessRoleId { get; set; }
        public int AccessUserId { get; set; }
        public int BackupGroupId { get; set; }
    }
}
