using System;

namespace Garmevan.StoragePlatform.AccountServer.DataTransferObjects
{
    /// <summary>A company group and its parent group, with their GUIDs (api/backup/Groups/Companies).</summary>
    public class dtoBackupGroupCompany
    {
        public int Id { get; set; }
        public int CompanyGroupId { get; set; }
        public Guid CompanyGroupGuid { get; set; }
        public int? CompanyParentGroupId { get; set; }
        public Guid? CompanyParentGroupGuid { get; set; }
        public bool Hierarchical { get; set; }
        public bool Reseller { get; set; }
    }
}
