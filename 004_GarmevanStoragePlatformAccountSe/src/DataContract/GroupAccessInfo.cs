using CookComputing.XmlRpc;

namespace Garmevan.StoragePlatform.AccountServer.DataContract
{
    /// <summary>Access of a backup group as service.GetGroupAccess lists it and service.EditGroupAccess takes it.</summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class GroupAccessInfo
    {
    }
}
