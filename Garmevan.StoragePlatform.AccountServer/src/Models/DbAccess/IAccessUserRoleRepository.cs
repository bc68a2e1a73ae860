namespace Garmevan.StoragePlatform.AccountServer.Models.DbAccess
{
    /// <summary>Roles of the console users in backup groups (the AccessUserRoles set).</summary>
    public partial interface IAccessUserRoleRepository : IDbRepository<AccessUserRoles>
    {
    }
}
