using System;

namespace Garmevan.StoragePlatform.AccountServer.Models
{
    /// <summary>
    /// Places a company group under a parent group
    /// </summary>
    public class BackupGroupCompanies
    {
        /// <summary>Gets/sets Primary key</summary>
        public int Id { get; set; }

        /// <summary>Gets/sets Key of the company group</summary>
        public int CompanyGroupId { get; set; }

        /// <summary>Gets/sets Key of the parent group</summary>
        public Nullable<int> CompanyParentGroupId { get; set; }

        /// <summary>Gets/sets The company spans the groups below it</summary>
        public bool Hierarchical { get; set; }

        /// <summary>Gets/sets The company is a reseller</summary>
        public bool Reseller { get; set; }
    }
}
