using CookComputing.XmlRpc;

namespace Garmevan.StoragePlatform.AccountServer.DataContract
{
    /// <summary>A plug-in licence as the console and older agents read it (service.GetPluginInformation).</summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class LegacyPluginInfo
    {
        /// <summary>Number of the plug-in (75: StorageMonitor, left out for agents before 16.0).</summary>
        public int constant;
    }
}
