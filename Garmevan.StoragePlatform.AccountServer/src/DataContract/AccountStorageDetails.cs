using CookComputing.XmlRpc;

namespace Garmevan.StoragePlatform.AccountServer.DataContract
{
    /// <summary>Where one backup account is stored (group.GetUsersStorageDetails).</summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class AccountStorageDetails
    {
        /// <summary>Name of the account.</summary>
        public string userName;

        /// <summary>GUID of the account.</summary>
        public string accountGuid;

        /// <summary>Address of the storage server of the account (empty: none yet).</summary>
        public string serverIp;

        /// <summary>Port of the storage server of the account.</summary>
        public int serverPort;

        /// <summary>Limit of the account in MB (0: none).</summary>
        public int limit;
    }
}
