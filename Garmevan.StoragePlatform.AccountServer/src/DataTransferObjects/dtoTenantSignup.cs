namespace Garmevan.StoragePlatform.AccountServer.DataTransferObjects
{
    /// <summary>A tenant and its owner that sign up (api/access/Signup).</summary>
    public class dtoTenantSignup
    {
        public dtoTenantPost Tenant { get; set; }
        public dtoSignupUser User { get; set; }
    }
}
