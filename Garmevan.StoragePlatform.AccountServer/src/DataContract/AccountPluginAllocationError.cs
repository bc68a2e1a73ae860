using CookComputing.XmlRpc;

namespace Garmevan.StoragePlatform.AccountServer.DataContract
{
    /// <summary>An allocation of group.AddRemovePluginsForUsers that failed, with its reason.</summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class AccountPluginAllocationError
    {
        /// <summary>Name of the account.</summary>
        public string userName;

        /// <summary>Licence number of the plug-in.</summary>
        public int pluginNr;

        /// <summary>Why the allocation failed.</summary>
        public string error;
    }
}
