namespace Garmevan.StoragePlatform.AccountServer.Models.DbAccess
{
    /// <summary>Retention policies (the RetentionPolicies set).</summary>
    public partial class RetentionPolicyRepository : DbRepository<RetentionPolicies>, IRetentionPolicyRepository
    {
        /// <summary>Creates the repository over the context.</summary>
        public RetentionPolicyRepository(StoragePlatformEntities context) : base(context)
        {
        }
    }
}
