using CookComputing.XmlRpc;

namespace Garmevan.StoragePlatform.AccountServer.DataContract
{
    /// <summary>An access role as service.EditRoleAccess takes it.</summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class RoleAccessInfo
    {
        /// <summary>New name of the role (empty: unchanged).</summary>
        public string name;

        /// <summary>Description of the role.</summary>
        public string description;
    }
}
