using CookComputing.XmlRpc;

namespace Garmevan.StoragePlatform.AccountServer.DataContract
{
    /// <summary>Outcome for one account of service.MoveUsersToGroup.</summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class MoveToGroupMessages
    {
        /// <summary>Name of the account.</summary>
        public string userName;

        /// <summary>Whether the account was moved.</summary>
        public bool moved;

        /// <summary>Why the account was not moved (empty when it was).</summary>
        public string message;
    }
}
