namespace Garmevan.StoragePlatform.AccountServer.DataTransferObjects
{
    /// <summary>A role of a console user in a backup group (api/access/UserRoles).</summary>
    public class dtoAccessUserRoleGet
    {
        public int AccessRoleId { get; set; }
        public int AccessUserId { get; set; }
        public int BackupGroupId { get; set; }
        public int Id { get; set; }
    }
}
