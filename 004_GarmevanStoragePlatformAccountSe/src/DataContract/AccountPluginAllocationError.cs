using CookComputing.XmlRpc;

namespace Garmevan.StoragePlatform.AccountServer.DataContract
{
    /// <summary>Outcome for one allocation of service.AddRemovePluginsForAccounts.</summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class AccountPluginAllocationError
    {
    }
}
