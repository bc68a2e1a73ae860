/*
 * A stored Salesforce environment as returned: its id, its organization id, whether it is
 * production or sandbox, and whether it is marked deleted.
 */
using Garmevan.StoragePlatform.AccountServer.Enums;

namespace Garmevan.StoragePlatform.AccountServer.DataTransferObjects
{
    /// <summary>A Salesforce environment (api/salesforce/Environments).</summary>
    public class dtoSalesforceEnvironmentGet
    {
        public int Id { get; set; }
        public string OrganizationId { get; set; }
        public SalesforceEnvironmentType EnvironmentType { get; set; }
        public bool Deleted { get; set; }
    }
}
