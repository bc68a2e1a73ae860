using CookComputing.XmlRpc;

namespace Garmevan.StoragePlatform.AccountServer.DataContract
{
    /// <summary>An account of group.UpdateUsersLimit or group.UpdateUsersType that could not be changed, with its reason.</summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class ErrorMessages
    {
        /// <summary>Name of the account.</summary>
        public string userName;

        /// <summary>Why the account was not changed.</summary>
        public string error;
    }
}
