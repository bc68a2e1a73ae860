using Garmevan.StoragePlatform.AccountServer.Enums;

namespace Garmevan.StoragePlatform.AccountServer.DataTransferObjects
{
    /// <summary>A Salesforce environment backed up into a backup group (api/salesforce/Environments).</summary>
    public class dtoSalesforceEnvironmentCreate
    {
        public int BackupGroupId { get; set; }
        public string OrganizationId { get; set; }
        public SalesforceEnvironmentType EnvironmentType { get; set; }
    }
}
