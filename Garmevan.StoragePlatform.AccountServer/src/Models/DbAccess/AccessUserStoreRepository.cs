namespace Garmevan.StoragePlatform.AccountServer.Models.DbAccess
{
    /// <summary>Key/value stores of the console users (the AccessUserStore set).</summary>
    public partial class AccessUserStoreRepository : DbRepository<AccessUserStore>, IAccessUserStoreRepository
    {
        /// <summary>Creates the repository over the context.</summary>
        public AccessUserStoreRepository(StoragePlatformEntities context) : base(context)
        {
        }
    }
}
