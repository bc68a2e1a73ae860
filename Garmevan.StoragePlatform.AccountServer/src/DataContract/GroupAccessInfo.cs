using CookComputing.XmlRpc;

namespace Garmevan.StoragePlatform.AccountServer.DataContract
{
    /// <summary>An access group (console users taken together) as service.GetGroupAccess lists it and service.EditGroupAccess takes it.</summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class GroupAccessInfo
    {
        /// <summary>Name of the access group.</summary>
        public string name;

        /// <summary>Description of the access group.</summary>
        public string description;

        /// <summary>Names of the console users in the access group.</summary>
        public string[] users;
    }
}
