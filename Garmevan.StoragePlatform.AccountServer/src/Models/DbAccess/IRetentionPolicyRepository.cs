namespace Garmevan.StoragePlatform.AccountServer.Models.DbAccess
{
    /// <summary>Retention policies (the RetentionPolicies set).</summary>
    public partial interface IRetentionPolicyRepository : IDbRepository<RetentionPolicies>
    {
    }
}
