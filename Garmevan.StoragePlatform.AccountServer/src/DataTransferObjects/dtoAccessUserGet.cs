/*
 * Describes a console user as it is read back, with its keys, flags, contact and tenancy ids, and
 * a free-form map of extra values.
 */
using System;
using System.Collections.Generic;

namespace Garmevan.StoragePlatform.AccountServer.DataTransferObjects
{
    /// <summary>A console user (api/access/Users).</summary>
    public class dtoAccessUserGet
    {
        /// <summary>What the user's AdditionalUserInfoUrl answers (a JSON object), by name.</summary>
        public class AdditionalUserInfo : Dictionary<string, object>
        {
        }

        public int Id { get; set; }
        /// <summary>
        /// UserGuid is a second key beside the int Id.
        /// </summary>
        public Guid UserGuid { get; set; }
        public string Name { get; set; }
        public string FullName { get; set; }
        public string Description { get; set; }
        public bool Admin { get; set; }
        public bool ReadOnly { get; set; }
        public bool StorageAdmin { get; set; }
        /// <summary>
        /// The ids from here to ResellerId are nullable, so a user may have none of them, while
        /// Admin, ReadOnly and StorageAdmin are plain bools that always hold a value.
        /// </summary>
        public int? AdminBackupGroupId { get; set; }
        public int? AccessRoleId { get; set; }
        public int? TenantId { get; set; }
        public int? ResellerId { get; set; }
        public string EmailAddress { get; set; }
        public string PhoneNumber { get; set; }
        public string ProviderId { get; set; }
        public string ExternalRef { get; set; }
        public bool MarketingOptIn { get; set; }
        public bool Disabled { get; set; }
        public string CreatedBy { get; set; }
        /// <summary>
        /// Entries are typed object, so readers must check each value's type before using it.
        /// </summary>
        public AdditionalUserInfo AdditionalInfo { get; set; }
    }
}
