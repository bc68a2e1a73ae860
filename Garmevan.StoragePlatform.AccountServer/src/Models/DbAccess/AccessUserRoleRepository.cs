namespace Garmevan.StoragePlatform.AccountServer.Models.DbAccess
{
    /// <summary>Roles of the console users in backup groups (the AccessUserRoles set).</summary>
    public partial class AccessUserRoleRepository : DbRepository<AccessUserRoles>, IAccessUserRoleRepository
    {
        /// <summary>Creates the repository over the context.</summary>
        public AccessUserRoleRepository(StoragePlatformEntities context) : base(context)
        {
        }
    }
}
