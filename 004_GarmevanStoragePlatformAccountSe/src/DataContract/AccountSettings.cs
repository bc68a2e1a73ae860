using CookComputing.XmlRpc;

namespace Garmevan.StoragePlatform.AccountServer.DataContract
{
    /// <summary>Settings of one backup account (service.GetUserSettings).</summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class AccountSettings
    {
    }
}
