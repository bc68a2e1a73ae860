using CookComputing.XmlRpc;

namespace Garmevan.StoragePlatform.AccountServer.DataContract
{
    /// <summary>A console user with its access, as service.GetUserAccess lists it and service.EditUserAccess takes it.</summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class UserAccessInfo
    {
    }
}
