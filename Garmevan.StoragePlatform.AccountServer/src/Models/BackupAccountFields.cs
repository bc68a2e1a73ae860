using System;

namespace Garmevan.StoragePlatform.AccountServer.Models
{
    /// <summary>
    /// An extra field of a backup account
    /// </summary>
    public class BackupAccountFields
    {
        /// <summary>Gets/sets Primary key</summary>
        public int Id { get; set; }

        /// <summary>Gets/sets Key of the account</summary>
        public int BackupAccountId { get; set; }

        /// <summary>Gets/sets Name of the field</summary>
        public string FieldName { get; set; }

        /// <summary>Gets/sets Value of the field</summary>
        public string FieldValue { get; set; }
    }
}
