/*
 * Collects the fields for creating or updating a console user. Every id and every flag except
 * MarketingOptIn is nullable, so a body may leave it out and it stays null.
 */
namespace Garmevan.StoragePlatform.AccountServer.DataTransferObjects
{
    /// <summary>A console user to create or update (api/access/Users).</summary>
    public class dtoAccessUserCreate
    {
        public int? AccessRoleId { get; set; }
        public string AdditionalUserInfoUrl { get; set; }
        public bool? Admin { get; set; }
        public int? AdminBackupGroupId { get; set; }
        public string Description { get; set; }
        public bool? Disabled { get; set; }
        public string EmailAddress { get; set; }
        public string ExternalRef { get; set; }
        public string FullName { get; set; }
        /// <summary>
        /// MarketingOptIn is a plain bool, so a body without it still carries false, and an omitted
        /// value cannot be told from an explicit no.
        /// </summary>
        public bool MarketingOptIn { get; set; }
        public string Name { get; set; }
        public string Password { get; set; }
        public string PhoneNumber { get; set; }
        public bool? ReadOnly { get; set; }
        public int? ResellerId { get; set; }
        public bool? StorageAdmin { get; set; }
        public int? TenantId { get; set; }
    }
}
