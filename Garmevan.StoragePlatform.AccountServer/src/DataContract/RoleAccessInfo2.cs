using CookComputing.XmlRpc;

namespace Garmevan.StoragePlatform.AccountServer.DataContract
{
    /// <summary>An access role with its rights as service.GetRoleAccess lists it.</summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class RoleAccessInfo2
    {
        /// <summary>Name of the role.</summary>
        public string name;

        /// <summary>Description of the role.</summary>
        public string description;

        /// <summary>The calls (lower-case XML-RPC names) the role gives.</summary>
        public string[] rights;
    }
}
