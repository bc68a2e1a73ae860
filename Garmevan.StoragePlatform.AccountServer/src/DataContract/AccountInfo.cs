using System;
using CookComputing.XmlRpc;

namespace Garmevan.StoragePlatform.AccountServer.DataContract
{
    /// <summary>A backup account as the console lists it (service.GetUserDataList, group.GetUserDataList).</summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class AccountInfo
    {
        /// <summary>GUID of the account.</summary>
        public string accountGuid;

        /// <summary>Name of the account.</summary>
        public string accountName;

        /// <summary>Name of the backup group of the account.</summary>
        public string groupName;

        /// <summary>"ip:port" of the storage server of the account (empty: none yet).</summary>
        public string storageServer;

        /// <summary>Limit of the account in MB (0: none).</summary>
        public int limit;

        /// <summary>Type of the account (0: evaluation, 1: registered).</summary>
        public int type;

        /// <summary>Whether the account is disabled.</summary>
        public bool disabled;

        /// <summary>Whether the account may back up.</summary>
        public bool backupEnabled;

        /// <summary>Address the account's client last came from.</summary>
        public string clientLastIp;

        /// <summary>The console's notes on the account.</summary>
        public string notes;

        /// <summary>When the account was created.</summary>
        public DateTime createdOn;
    }
}
