using CookComputing.XmlRpc;

namespace Garmevan.StoragePlatform.AccountServer.DataContract
{
    /// <summary>A plug-in to add to or remove from an account (group.AddRemovePluginsForUsers).</summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class AccountPluginAllocation
    {
        /// <summary>Name of the account in the group.</summary>
        public string userName;

        /// <summary>Licence number of the plug-in.</summary>
        public int pluginNr;

        /// <summary>True: give the account the plug-in (one licence of the group); false: take it away.</summary>
        public bool allocate;
    }
}
