/*
 * The fields a new tenant is created from: its name, base URL and external reference.
 */
namespace Garmevan.StoragePlatform.AccountServer.DataTransferObjects
{
    /// <summary>A tenant to create (api/access/Tenants).</summary>
    public class dtoTenantPost
    {
        public string BaseUrl { get; set; }
        public string ExternalRef { get; set; }
        public string Name { get; set; }
    }
}
