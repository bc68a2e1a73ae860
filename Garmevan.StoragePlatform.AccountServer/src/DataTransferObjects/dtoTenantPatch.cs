namespace Garmevan.StoragePlatform.AccountServer.DataTransferObjects
{
    /// <summary>Changes to a tenant (api/access/Tenants).</summary>
    public class dtoTenantPatch
    {
        public bool? ImsEnabled { get; set; }
    }
}
