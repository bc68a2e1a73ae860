using CookComputing.XmlRpc;

namespace Garmevan.StoragePlatform.AccountServer.DataContract
{
    /// <summary>A new console user as service.AddUserAccess3 takes it.</summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class CreateUserAccessInfo
    {
    }
}
