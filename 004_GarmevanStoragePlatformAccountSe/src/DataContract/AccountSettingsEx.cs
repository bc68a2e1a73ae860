using CookComputing.XmlRpc;

namespace Garmevan.StoragePlatform.AccountServer.DataContract
{
    /// <summary>Settings of one backup account as service.GetUsersSettings (three arguments) returns them.</summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class AccountSettingsEx
    {
    }
}
