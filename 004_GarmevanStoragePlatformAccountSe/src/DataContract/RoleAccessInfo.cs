using CookComputing.XmlRpc;

namespace Garmevan.StoragePlatform.AccountServer.DataContract
{
    /// <summary>A role as service.EditRoleAccess takes it.</summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class RoleAccessInfo
    {
    }
}
