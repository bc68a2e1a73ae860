using System;

namespace Garmevan.StoragePlatform.AccountServer.Models
{
    /// <summary>
    /// An extra field of a backup group
    /// </summary>
    public class BackupGroupFields
    {
        /// <summary>Gets/sets Primary key</summary>
        public int Id { get; set; }

        /// <summary>Gets/sets Key of the group</summary>
        public int BackupGroupId { get; set; }

        /// <summary>Gets/sets Name of the field</summary>
        public string FieldName { get; set; }

        /// <summary>Gets/sets Value of the field</summary>
        public string FieldValue { get; set; }
    }
}
