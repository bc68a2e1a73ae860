using CookComputing.XmlRpc;

namespace Garmevan.StoragePlatform.AccountServer.DataContract
{
    /// <summary>A plug-in to add to or remove from an account (service.AddRemovePluginsForAccounts).</summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class AccountPluginAllocation
    {
    }
}
