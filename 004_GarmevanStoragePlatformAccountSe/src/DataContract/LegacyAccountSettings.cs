using CookComputing.XmlRpc;

namespace Garmevan.StoragePlatform.AccountServer.DataContract
{
    /// <summary>Settings of backup accounts as service.GetUsersSettings returns them and service.UpdateUsersSettings takes them.</summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class LegacyAccountSettings
    {
    }
}
