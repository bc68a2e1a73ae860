namespace Garmevan.StoragePlatform.AccountServer.Models.DbAccess
{
    /// <summary>Key/value stores of the console users (the AccessUserStore set).</summary>
    public partial interface IAccessUserStoreRepository : IDbRepository<AccessUserStore>
    {
    }
}
