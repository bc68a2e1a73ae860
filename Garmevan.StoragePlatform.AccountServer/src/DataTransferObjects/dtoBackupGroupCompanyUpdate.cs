namespace Garmevan.StoragePlatform.AccountServer.DataTransferObjects
{
    /// <summary>Places a company group under a parent group, or moves it (api/backup/Groups).</summary>
    public class dtoBackupGroupCompanyUpdate
    {
        public bool Hierarchical { get; set; }
        public int NewCompanyGroupId { get; set; }
        public int? NewCompanyParentGroupId { get; set; }
        public int? OldCompanyGroupId { get; set; }
        public int? OldCompanyParentGroupId { get; set; }
        public bool Reseller { get; set; }
    }
}
