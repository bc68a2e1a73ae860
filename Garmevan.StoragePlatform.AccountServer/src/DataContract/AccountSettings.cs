using CookComputing.XmlRpc;

namespace Garmevan.StoragePlatform.AccountServer.DataContract
{
    /// <summary>Settings of one backup account (group.GetUserSettings).</summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class AccountSettings
    {
        /// <summary>GUID of the account.</summary>
        public string accountGuid;

        /// <summary>Name of the account.</summary>
        public string accountName;

        /// <summary>Limit of the account in MB (0: none).</summary>
        public int limit;

        /// <summary>Type of the account (0: evaluation, 1: registered).</summary>
        public int type;

        /// <summary>Whether the account is disabled.</summary>
        public bool disabled;

        /// <summary>Whether the account may back up.</summary>
        public bool backupEnabled;

        /// <summary>Whether the account's client updates itself (BackupAccount.AutoUpdate).</summary>
        public int autoUpdate;

        /// <summary>"ip:port" of the storage server of the account (empty: none yet).</summary>
        public string storageServer;

        /// <summary>The console's notes on the account.</summary>
        public string notes;
    }
}
