using System;

namespace Garmevan.StoragePlatform.AccountServer.Models
{
    /// <summary>
    /// A change made to a backup account
    /// </summary>
    public class AuditBackupAccounts
    {
        /// <summary>Creates an empty audit row.</summary>
        public AuditBackupAccounts()
        {
        }

        /// <summary>Creates an audit row; the values are stored as text.</summary>
        public AuditBackupAccounts(int backupAccountId, string action, string rpcUser, string rpcIp, object oldValue, object newValue, System.DateTime logDateTime)
        {
            BackupAccountId = backupAccountId;
            Action = action;
            RPCUser = rpcUser;
            RPCIP = rpcIp;
            OldValue = oldValue?.ToString();
            NewValue = newValue?.ToString();
            LogDateTime = logDateTime;
        }

        /// <summary>Gets/sets Primary key of the audit row</summary>
        public long Id { get; set; }

        /// <summary>Gets/sets Key of the audited account</summary>
        public int BackupAccountId { get; set; }

        /// <summary>Gets/sets When the change was made (UTC)</summary>
        public System.DateTime LogDateTime { get; set; }

        /// <summary>Gets/sets The field that changed, or Created/Deleted</summary>
        public string Action { get; set; }

        /// <summary>Gets/sets Value before the change</summary>
        public string OldValue { get; set; }

        /// <summary>Gets/sets Value after the change</summary>
        public string NewValue { get; set; }

        /// <summary>Gets/sets User that made the change</summary>
        public string RPCUser { get; set; }

        /// <summary>Gets/sets Address the change came from</summary>
        public string RPCIP { get; set; }
    }
}
