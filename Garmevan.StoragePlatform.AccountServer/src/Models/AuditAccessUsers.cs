using System;

namespace Garmevan.StoragePlatform.AccountServer.Models
{
    /// <summary>
    /// A change made to a console user
    /// </summary>
    public class AuditAccessUsers
    {
        /// <summary>Creates an empty audit row.</summary>
        public AuditAccessUsers()
        {
        }

        /// <summary>Creates an audit row; the values are stored as text.</summary>
        public AuditAccessUsers(int accessUserId, string action, string rpcUser, string rpcIp, object oldValue, object newValue, System.DateTime? logDateTime)
        {
            AccessUserId = accessUserId;
            Action = action;
            RPCUser = rpcUser;
            RPCIP = rpcIp;
            OldValue = oldValue?.ToString();
            NewValue = newValue?.ToString();
            LogDateTime = logDateTime ?? System.DateTime.UtcNow;
        }

        /// <summary>Gets/sets Primary key of the audit row</summary>
        public long Id { get; set; }

        /// <summary>Gets/sets Key of the audited user</summary>
        public int AccessUserId { get; set; }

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
