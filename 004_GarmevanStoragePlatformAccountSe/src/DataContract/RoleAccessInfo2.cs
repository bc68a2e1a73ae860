using CookComputing.XmlRpc;

namespace Garmevan.StoragePlatform.AccountServer.DataContract
{
    /// <summary>A role with its access as service.GetRoleAccess lists it.</summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class RoleAccessInfo2
    {
    }
}
