using System;

namespace Garmevan.StoragePlatform.AccountServer.Models
{
    /// <summary>
    /// A console user (administrator, group administrator or tenant user)
    /// </summary>
    public class AccessUsers
    {
        /// <summary>Gets/sets Primary key of the user</summary>
        public int Id { get; set; }

        /// <summary>Gets/sets Login name</summary>
        public string Name { get; set; }

        /// <summary>Gets/sets Display name</summary>
        public string FullName { get; set; }

        /// <summary>Gets/sets Free text description</summary>
        public string Description { get; set; }

        /// <summary>Gets/sets Base64 of the MD5 hash of the password</summary>
        public string PasswordHash { get; set; }

        /// <summary>Gets/sets User is an administrator</summary>
        public bool Admin { get; set; }

        /// <summary>Gets/sets User may only read</summary>
        public bool ReadOnly { get; set; }

        /// <summary>Gets/sets User administers storage</summary>
        public bool StorageAdmin { get; set; }

        /// <summary>Gets/sets Key of the group (collection) the user administers</summary>
        public Nullable<int> AdminBackupGroupId { get; set; }

        /// <summary>Gets/sets Key of the user's role</summary>
        public Nullable<int> AccessRoleId { get; set; }

        /// <summary>Gets/sets Key of the user's tenant</summary>
        public Nullable<int> TenantId { get; set; }

        /// <summary>Gets/sets User owns the tenant</summary>
        public bool TenantOwner { get; set; }

        /// <summary>Gets/sets E-mail address</summary>
        public string EmailAddress { get; set; }

        /// <summary>Gets/sets Phone number</summary>
        public string PhoneNumber { get; set; }

        /// <summary>Gets/sets Reference in an outside system</summary>
        public string ExternalRef { get; set; }

        /// <summary>Gets/sets Login name before the user moved to a tenant</summary>
        public string ClassicUsername { get; set; }

        /// <summary>Gets/sets Subject id of the user at the tenant's identity provider</summary>
        public string ProviderId { get; set; }

        /// <summary>Gets/sets Key of the reseller</summary>
        public Nullable<int> ResellerId { get; set; }

        /// <summary>Gets/sets User accepts marketing messages</summary>
        public bool MarketingOptIn { get; set; }

        /// <summary>Gets/sets GUID of the user</summary>
        public Guid UserGuid { get; set; }

        /// <summary>Gets/sets URL that gives more information about the user</summary>
        public string AdditionalUserInfoUrl { get; set; }

        /// <summary>Gets/sets When the user last logged in</summary>
        public Nullable<System.DateTime> LastLoginTime { get; set; }

        /// <summary>Gets/sets User may not log in</summary>
        public bool Disabled { get; set; }

        /// <summary>Gets/sets The date that the record was created</summary>
        public System.DateTime CreatedOn { get; set; }

        /// <summary>Gets/sets The date that the record was last modified</summary>
        public Nullable<System.DateTime> ModifiedOn { get; set; }

        /// <summary>Gets/sets User that created the record</summary>
        public string CreatedBy { get; set; }

        /// <summary>Gets/sets User that last modified the record</summary>
        public string ModifiedBy { get; set; }

        /// <summary>Gets/sets User is deleted</summary>
        public bool Deleted { get; set; }
    }
}
