using System;
using CookComputing.XmlRpc;

namespace Garmevan.StoragePlatform.AccountServer.DataContract
{
    /// <summary>An entry of the audit trail of accounts or groups (service.GetAuditTrail).</summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class AuditTrail
    {
        /// <summary>Name of the account or group the entry is about.</summary>
        public string name;

        /// <summary>When the change was made (UTC).</summary>
        public DateTime logDateTime;

        /// <summary>What was changed.</summary>
        public string action;

        /// <summary>The value before the change.</summary>
        public string oldValue;

        /// <summary>The value after the change.</summary>
        public string newValue;

        /// <summary>The console user who made the change.</summary>
        public string rpcUser;

        /// <summary>The address the change came from.</summary>
        public string rpcIp;
    }
}
