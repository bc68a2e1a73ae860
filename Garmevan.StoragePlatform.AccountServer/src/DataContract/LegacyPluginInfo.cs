using CookComputing.XmlRpc;

namespace Garmevan.StoragePlatform.AccountServer.DataContract
{
    /// <summary>A plug-in licence as the console and older agents read it (service.GetPluginInformation, group.GetPluginInformation).</summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class LegacyPluginInfo
    {
        /// <summary>Licence number of the plug-in (75: StorageMonitor, left out for agents before 16.0).</summary>
        public int constant;

        /// <summary>Short name of the plug-in.</summary>
        public string name;

        /// <summary>Description of the plug-in.</summary>
        public string description;

        /// <summary>Licences of the plug-in (for a group: allocated to it).</summary>
        public int allocated;

        /// <summary>Licences of the plug-in in use by accounts.</summary>
        public int used;
    }
}
